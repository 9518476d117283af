using System.Globalization;

namespace ELVIRO;

// A best speed-run time persisted as a single invariant-culture number of seconds, at a path
// resolved like SimpleSettings. Loading copies a saved time in; submitting writes a new best
// straight through so a crash after a run never loses the record. -1 means no best exists.
public sealed class BestTimeFile
{
    public BestTimeFile(string fileName)
    {
        Path = SimpleSettings.ResolvePath(fileName);
        Value = -1f;
    }

    /// <summary>The resolved file path the best time is read from and written to.</summary>
    public string Path { get; }

    /// <summary>The best time in seconds, or -1 if no best has been recorded.</summary>
    public float Value { get; set; }

    /// <summary>Copies a saved best in, replacing any current value. False if the file is absent or unreadable.</summary>
    public bool Load()
    {
        try
        {
            if (File.Exists(Path) &&
                float.TryParse(File.ReadAllText(Path).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float loaded))
            {
                Value = loaded;
                return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>Persists <see cref="Value"/>. False on an I/O error (the value stays unsaved in memory).</summary>
    public bool Save()
    {
        try
        {
            File.WriteAllText(Path, Value.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Records <paramref name="seconds"/> as the new best and persists it when it beats the
    /// current one; an equal or slower time changes nothing and writes nothing.
    /// </summary>
    public bool Submit(float seconds)
    {
        if (Value >= 0f && seconds >= Value)
            return false;
        Value = seconds;
        Save();
        return true;
    }
}
