using System.Globalization;
using System.Text;

namespace ELVIRO;

// A deliberately small key/value settings store. A relative file name resolves against the
// running executable's directory; an absolute one is used as given. Lines are "key = value";
// blank lines and lines starting with '#' or ';' are skipped.
public sealed class SimpleSettings
{
    private readonly Dictionary<string, string> _values =
        new(StringComparer.OrdinalIgnoreCase);

    public SimpleSettings(string fileName)
    {
        Path = ResolvePath(fileName);
    }

    /// <summary>The resolved file path on disk.</summary>
    public string Path { get; }

    /// <summary>How many keys are currently loaded or set.</summary>
    public int Count => _values.Count;

    /// <summary>
    /// The shared resolver: rooted paths are used verbatim, relative ones resolve
    /// against the running executable's directory.
    /// </summary>
    internal static string ResolvePath(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("A file name is required.", nameof(fileName));
        return System.IO.Path.IsPathRooted(fileName)
            ? fileName
            : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
    }

    // Loads every "key = value" line, replacing any currently loaded values. Returns
    // false if the file does not exist or cannot be read (values are left untouched).
    public bool Load()
    {
        try
        {
            if (!File.Exists(Path))
                return false;

            var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in File.ReadAllLines(Path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                    continue;

                int separator = line.IndexOf('=');
                if (separator <= 0)
                    continue;

                parsed[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }

            _values.Clear();
            foreach (var pair in parsed)
                _values[pair.Key] = pair.Value;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Writes all currently loaded values, sorted by key for stable, diff-friendly output:
    // unset settings are left unwritten, so next launch falls back to its own defaults.
    // Returns false on an I/O error (values stay in memory).
    public bool Save()
    {
        try
        {
            var keys = new List<string>(_values.Keys);
            keys.Sort(StringComparer.OrdinalIgnoreCase);

            var builder = new StringBuilder();
            foreach (string key in keys)
                builder.Append(key).Append('=').Append(_values[key]).Append(Environment.NewLine);

            File.WriteAllText(Path, builder.ToString());
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool Contains(string key) => key != null && _values.ContainsKey(key);

    public bool Remove(string key) => key != null && _values.Remove(key);

    public string GetString(string key, string defaultValue = "")
        => key != null && _values.TryGetValue(key, out var value) ? value : defaultValue;

    public int GetInt(string key, int defaultValue = 0)
        => int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : defaultValue;

    public float GetFloat(string key, float defaultValue = 0f)
        => float.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            ? value
            : defaultValue;

    public bool GetBool(string key, bool defaultValue = false) => GetString(key).ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "false" or "no" or "off" or "0" => false,
        _ => defaultValue,
    };

    public void Set(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key) || key.IndexOfAny(new[] { '=', '\r', '\n' }) >= 0
            || key.Trim()[0] is '#' or ';')
            throw new ArgumentException("A key cannot be empty, contain '=' or a line break, or start with '#' or ';'.", nameof(key));
        value = value ?? string.Empty;
        if (value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            throw new ArgumentException("A value cannot contain a line break.", nameof(value));
        _values[key.Trim()] = value.Trim();
    }

    public void Set(string key, int value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    public void Set(string key, float value) => Set(key, value.ToString("R", CultureInfo.InvariantCulture));

    public void Set(string key, bool value) => Set(key, value ? "true" : "false");
}
