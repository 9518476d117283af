using System.Globalization;

namespace ELVIRO;

// A high score persisted as a single integer, at a path resolved like SimpleSettings (see
// SimpleSettings.ResolvePath). Loading copies a saved best in; submitting writes a new
// best straight through so a crash never loses a record.
public sealed class ScoreFile
{
    public ScoreFile(string fileName)
    {
        Path = SimpleSettings.ResolvePath(fileName);
    }

    /// <summary>The resolved file path on disk the score is read from and written to.</summary>
    public string Path { get; }

    /// <summary>The in-memory best score (0 until loaded or submitted).</summary>
    public int Value { get; set; }

    /// <summary>Copies a saved best in, replacing any current value. False if the file is absent or unreadable.</summary>
    public bool Load()
    {
        try
        {
            if (File.Exists(Path) &&
                int.TryParse(File.ReadAllText(Path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int loaded))
            {
                Value = loaded;
                return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>Persists <see cref="Value"/>. False on an I/O error (the in-memory value stays unsaved).</summary>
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
    /// Records <paramref name="score"/> as the new best and persists it when it beats the
    /// current one; an equal or lower score changes nothing and writes nothing (no file
    /// rewrite every run that doesn't improve the record).
    /// </summary>
    public bool Submit(int score)
    {
        if (score <= Value)
            return false;
        Value = score;
        Save();
        return true;
    }
}
