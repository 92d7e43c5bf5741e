// Stand-in for the Windows registry (HKCU only): a key is a folder under
// LocalApplicationData/registry/HKEY_CURRENT_USER, a value is a text file in it.
namespace Microsoft.Win32;

public static class Registry
{
    public static RegistryKey CurrentUser => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "registry", "HKEY_CURRENT_USER"));
}

public sealed class RegistryKey(string folder) : IDisposable
{
    /// <summary>Null for a missing key, except that opening for write creates it.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Path.Combine([folder, .. name.Split('\\')]);
        if (writable) Directory.CreateDirectory(path);
        return Directory.Exists(path) ? new RegistryKey(path) : null;
    }

    public void SetValue(string name, object value) =>
        File.WriteAllText(Path.Combine(folder, name), value.ToString());

    public object? GetValue(string name)
    {
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var path = Path.Combine(folder, name);
        if (!File.Exists(path) && throwOnMissingValue)
            throw new ArgumentException($"No value named {name}.");
        File.Delete(path);
    }

    public void Dispose() { }
}
