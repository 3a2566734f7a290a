using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldeRex.Ransomware;

/// <summary>
/// The built-in intelligence database (spec §9.7): families with their note names, markers and file patterns,
/// the known-extension list with Safe/Caution/Warning tiers (§10), the detection-scoring configuration (§10) and
/// the YARA rule folder - all of it plain data or rule files, no compiled signatures (§3.3). The customer can
/// extend it: an update folder's DB overrides the shipped entries ("Plugins folder with checks, shared with a
/// customer"), local rules are added, and own families are saved.
/// </summary>
public sealed class IntelDb
{
    // ---------- data ----------

    /// <summary>Families: family notes, markers and file patterns (spec §9.7).</summary>
    public List<FamilyProfile> Families {
        get;
    } = [];

    /// <summary>Known encrypted extensions with their tier (spec §10).</summary>
    public List<ExtensionEntry> Extensions {
        get;
    } = [];

    /// <summary>The detection-scoring configuration (spec §10).</summary>
    public ScoringConfig Scoring {
        get;
        private set;
    } = new();

    /// <summary>YARA rule files loaded (built-in folder plus any added later).</summary>
    public List<string> RuleFiles {
        get;
    } = [];

    /// <summary>Where the shipped data lives.</summary>
    public string BuiltInFolder {
        get;
    }

    /// <summary>Where the customer's update and own additions live.</summary>
    public string UserFolder {
        get;
    }

    /// <summary>When the loaded data was last updated.</summary>
    public string Updated {
        get;
        private set;
    } = "built-in";

    /// <summary>Files that could not be loaded (reported, never thrown).</summary>
    public List<string> LoadErrors {
        get;
    } = [];

    public IntelDb(string builtInFolder, string userFolder)
    {
        BuiltInFolder = builtInFolder;
        UserFolder = userFolder;
        // Loading happens in the constructor, so a new instance is already populated. A missing
        // folder leaves it empty with the default scoring.
        Reload();
    }

    /// <summary>The built-in folder next to the executable.</summary>
    public static string DefaultBuiltIn => Path.Combine(AppContext.BaseDirectory, "Intelligence");

    // ---------- loading ----------
    /// <summary>Load the shipped data, then overlay the customer folder (which wins on id match).</summary>
    public void Reload()
    {
        // Everything is cleared first, so a reload after a save never keeps stale entries, and
        // LoadErrors reflects only this pass.
        Families.Clear();
        Extensions.Clear();
        RuleFiles.Clear();
        LoadErrors.Clear();
        // The built-in folder must load before the customer folder, because later entries replace
        // earlier ones on family id and scoring.
        LoadFolder(BuiltInFolder, custom: false);
        LoadFolder(UserFolder, custom: true);
    }

    private void LoadFolder(string folder, bool custom)
    {
        // A missing folder is not an error and adds nothing to LoadErrors.
        if (!Directory.Exists(folder))
        {
            return;
        }

        DbFile? families = Read<DbFile>("families.json", folder);
        if (families is not null)
        {
            // Only the shipped file sets Updated. A customer file's date is ignored here.
            if (!custom)
            {
                Updated = families.Updated ?? "built-in";
            }

            foreach (FamilyProfile profile in families.Families)
            {
                // This is set from the folder being loaded and overrides any value read from the
                // JSON.
                profile.Custom = custom;
                // Remove any previous version of this family (built-in or customer) then add - id decides (§3.3).
                Families.RemoveAll(existing => existing.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));
                Families.Add(profile);
            }
        }

        ExtensionsFile? extensions = Read<ExtensionsFile>("extensions.json", folder);
        if (extensions is not null)
        {
            // Extensions are appended, not matched by id, so an entry present in both folders
            // appears twice.
            Extensions.AddRange(extensions.Extensions);
        }

        // Either file replaces the whole scoring object and nothing is merged field by field. The
        // customer file wins because it loads second.
        if (!custom)
        {
            ScoringConfig? scoring = Read<ScoringConfig>("scoring.json", folder);
            if (scoring is not null)
            {
                Scoring = scoring;
            }
        }
        else
        {
            ScoringConfig? scoring = Read<ScoringConfig>("scoring.json", folder);
            if (scoring is not null)
            {
                Scoring = scoring; // the update's scoring supersedes
            }
        }

        // rule files: the built-in Rules folder plus any .yar a later folder adds
        string rulesFolder = Path.Combine(folder, "Rules");
        if (Directory.Exists(rulesFolder))
        {
            // The search is recursive, so the Rules/Custom files written by SaveCustomRule are
            // picked up here.
            RuleFiles.AddRange(Directory.EnumerateFiles(rulesFolder, "*.yar", SearchOption.AllDirectories));
        }
    }

    /// <summary>One profile by id.</summary>
    public FamilyProfile? Find(string id) => Families.FirstOrDefault(family => family.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    // ---------- the customer's own additions (spec §9.7: saves a family with a user-defined name) ----------
    /// <summary>Add (or replace) a family in the customer folder - instant, applied on the spot and in every later session.</summary>
    public void SaveCustom(FamilyProfile profile)
    {
        Directory.CreateDirectory(UserFolder);
        string file = Path.Combine(UserFolder, "families.json");
        // Only the customer file is read and rewritten, so shipped families are never copied into
        // it. A file holding JSON null starts a fresh DbFile.
        DbFile families = File.Exists(file) ? JsonSerializer.Deserialize<DbFile>(File.ReadAllText(file), JsonOptions) ?? new DbFile() : new DbFile();
        families.Families.RemoveAll(existing => existing.Id.Equals(profile.Id, StringComparison.OrdinalIgnoreCase));
        // An existing Created date is kept on replace. Dates are local time, written as
        // dd.MM.yyyy.
        profile.Created ??= DateTime.Now.ToString("dd.MM.yyyy");
        families.Families.Add(profile);
        families.Updated = DateTime.Now.ToString("dd.MM.yyyy");
        // Writing to a temp file and then moving it over means an interrupted write leaves the
        // previous file whole.
        string temp = file + ".tmp"; // write-then-rename
        File.WriteAllText(temp, JsonSerializer.Serialize(families, JsonOptions));
        File.Move(temp, file, overwrite: true);
        // Reloading makes the saved family visible at once, with Custom set to true.
        Reload();
    }

    /// <summary>Save a custom YARA rule (compiled first - a broken rule is never saved).</summary>
    public void SaveCustomRule(string name, string ruleText)
    {
        // This runs before any folder or file is created, so a rule that fails the check leaves
        // nothing on disk.
        YaraEngine.Check(ruleText);
        string folder = Path.Combine(UserFolder, "Rules", "Custom");
        Directory.CreateDirectory(folder);
        // Every character outside A-Za-z0-9_ becomes "_", so "my rule.v2" gives "my_rule_v2.yar".
        // Names that map alike overwrite the same file.
        string safe = System.Text.RegularExpressions.Regex.Replace(name, "[^A-Za-z0-9_]", "_");
        File.WriteAllText(Path.Combine(folder, safe + ".yar"), ruleText);
        Reload();
    }

    // ---------- file shapes ----------
    private sealed class DbFile
    {
        [JsonPropertyName("families")]
        public List<FamilyProfile> Families {
            get;
            set;
        } = [];

        [JsonPropertyName("updated")]
        public string? Updated {
            get;
            set;
        }
    }

    private sealed class ExtensionsFile
    {
        [JsonPropertyName("extensions")]
        public List<ExtensionEntry> Extensions {
            get;
            set;
        } = [];
    }

    /// <summary>
    /// Comments and trailing commas are tolerated so hand-edited data files still load. Saved files
    /// are indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private T? Read<T>(string file, string folder) where T : class
    {
        string path = Path.Combine(folder, file);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            // Only JsonException is caught here; other kinds of read failure reach the caller.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException exception)
        {
            // The bad file counts as absent, so the rest of the folder still loads.
            LoadErrors.Add($"{path}: {exception.Message}"); // reported, never thrown (§11)
            return null;
        }
    }
}
