namespace DrariTro.Model;

/// <summary>The route document exchanged with the back office (GET and POST /api/values/1).</summary>
public class Route
{
    public DateTime LastSyncronisation { get; set; }
    public string User { get; set; }
    public List<Ordergroup> orderGroups { get; set; }
}

public class Ordergroup
{
    public string Name { get; set; }
    public DateTime DeliveryDate { get; set; }
    public string AppEmailAddress { get; set; }
    public List<Order> Orders { get; set; }
}
