namespace DrariTro.Model;

/// <summary>The settings document of GET /api/settings/.</summary>
public class Settings
{
    public List<SettingsList> settingsList { get; set; } = new();
}

public class SettingsList
{
    public string SettingName { get; set; }
    public string SettingValue { get; set; }
}
