namespace BotPane.Services;

public sealed record Skill(string Name, string Description);

/// <summary>
/// Agent skills: one folder each under %USERPROFILE%\.agents\skills holding a SKILL.md whose front
/// matter gives name and description.
/// </summary>
public static class SkillsService
{
    public static IReadOnlyList<Skill> All()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".agents", "skills");
        if (!Directory.Exists(root))
        {
            return [];
        }

        return Directory.GetDirectories(root)
            .Where(folder => File.Exists(Path.Combine(folder, "SKILL.md")))
            .Select(folder => Read(folder))
            .OrderBy(skill => skill.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The name falls back to the folder's name; a missing description is empty.
    /// </summary>
    static Skill Read(string folder)
    {
        var lines = File.ReadAllLines(Path.Combine(folder, "SKILL.md"));
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (lines.Length > 0 && lines[0].Trim() == "---")
        {
            foreach (var line in lines.Skip(1).TakeWhile(line => line.Trim() != "---"))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    fields[line[..colon].Trim()] = line[(colon + 1)..].Trim().Trim('"', '\'');
                }
            }
        }

        var name = fields.GetValueOrDefault("name");
        return new Skill(string.IsNullOrWhiteSpace(name) ? Path.GetFileName(folder) : name, fields.GetValueOrDefault("description") ?? string.Empty);
    }
}
