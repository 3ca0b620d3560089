namespace DrariTro.Configuration;

public static class GlobalVariables
{
    /// <summary>Admin mode, entered with the admin password on the settings page.</summary>
    public static bool IsAdmin { get; set; }
}
