/*
 * Checks the low-level rules that install and config code rests on, with no app wiring. Each
 * config reader loads a file, changes one field through Set and writes it back in its own syntax.
 * The key scanner reports each key with a guessed type. The app-info parsers pull the public
 * build, the icon hash and the open branches out of a SteamCMD app-info text. Each step writes a
 * small file into a temp folder and reads the saved text back, so any change in formatting,
 * quoting or number rendering shows up as a mismatch.
 */
using Fenrania.Core.Config;
using Fenrania.Core.Install;
using Fenrania.Core.Steam;
using Xunit;

namespace Fenrania.Tests;

/// <summary>Rules the install and config jobs rest on: each config format's save, and reading SteamCMD's app info.</summary>
public class InstallRulesTests
{
    [Fact]
    public void Each_config_format_saves_a_changed_field_in_its_own_syntax_and_keeps_the_rest()
    {
        using var temp = new TempDir("fenrania-cfg-");
        // Write returns the full path, so Load, Save and the rereading assertion all work on the
        // same file.
        string Write(string name, string text) { var p = Path.Combine(temp.Path, name); File.WriteAllText(p, text); return p; }

        var props = Write("server.properties", "# comment\nmotd=Hi\nmax-players=20");
        var w1 = PropertiesConfigFile.Load(props); w1.Set("max-players", "8"); w1.Save(props);
        // The comment line and the untouched motd line must come back exactly as written; only
        // max-players changes, from 20 to 8.
        Assert.Equal("# comment\nmotd=Hi\nmax-players=8", File.ReadAllText(props));

        var ini = Write("Game.ini", "[ServerSettings]\nPvP=False\nName=x");
        // With the Toggle type, the input "true" is saved as "True", the same capitalised form as
        // the False the file held.
        var w2 = IniConfigFile.Load(ini); w2.Set("PvP", "true", ConfigFieldType.Toggle); w2.Save(ini);
        Assert.Equal("[ServerSettings]\nPvP=True\nName=x", File.ReadAllText(ini));

        var pal = Write("PalWorldSettings.ini", "[/Script/Pal.PalGameWorldSettings]\nOptionSettings=(ServerName=\"Old\",PublicPort=8211)");
        // The quotes inside the new name are dropped on save, so the value stays a single quoted
        // item in the OptionSettings tuple and PublicPort is kept.
        var w3 = PalworldIniFile.Load(pal); w3.Set("ServerName", "New \"one\"", ConfigFieldType.Text); w3.Save(pal);
        Assert.Equal("[/Script/Pal.PalGameWorldSettings]\nOptionSettings=(ServerName=\"New one\",PublicPort=8211)", File.ReadAllText(pal));

        var json = Write("settings.json", "{\"Name\":\"a\",\"Net\":{\"Port\":1}}");
        // Net.Port is a dotted path into the nested object: reading it back gives "2456", and the
        // saved text holds it as a bare number, not a quoted string.
        var w4 = JsonConfigFile.Load(json); w4.Set("Net.Port", "2456", ConfigFieldType.Number); w4.Save(json);
        Assert.Equal("2456", JsonConfigFile.Load(json).Get("Net.Port"));
        Assert.Contains("\"Port\": 2456", File.ReadAllText(json));
        // A decimal keeps its value where the machine's culture writes decimals with a comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE, 1.5 would format as 1,5, so reading back "1.5" shows the Number value does
        // not follow the current culture. The finally block restores the culture so later code on
        // this thread is unaffected.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try { w4.Set("Rate", "1.5", ConfigFieldType.Number); Assert.Equal("1.5", w4.Get("Rate")); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        var xml = Write("serverconfig.xml", "<ServerSettings><property name=\"ServerName\" value=\"a\"/><property name=\"Port\" value=\"1\"/></ServerSettings>");
        var w5 = XmlPropertyConfigFile.Load(xml); w5.Set("Port", "26900"); w5.Save(xml);
        // All() yields the pairs in document order, so the untouched ServerName stays first and
        // only Port changes.
        Assert.Equal(new[] { ("ServerName", "a"), ("Port", "26900") }, XmlPropertyConfigFile.Load(xml).All().ToArray());

        // What the install scan records of a file: every key with the type its text suggests.
        Assert.Equal(new[] { new ConfigKey("motd", "Hi", ConfigFieldType.Text), new ConfigKey("max-players", "8", ConfigFieldType.Number) },
            ConfigKeyReader.ReadAll(props, ConfigFormat.Properties));
        // This file holds key=value lines: "Mine" is typed Text and "60" is typed Number.
        var cfg = Write("serverDZ.cfg", "hostname=Mine\nmaxPlayers=60");
        Assert.Equal(new[] { new ConfigKey("hostname", "Mine", ConfigFieldType.Text), new ConfigKey("maxPlayers", "60", ConfigFieldType.Number) },
            ConfigKeyReader.ReadAll(cfg, ConfigFileConventions.FormatOf(cfg)));
        // Both files end in .cfg but get different formats, so FormatOf does not decide by the
        // extension alone.
        Assert.Equal(ConfigFormat.Json, ConfigFileConventions.FormatOf(Write("dedicatedserver.cfg", "{\"ServerName\":\"a\"}")));
    }

    [Fact]
    public void App_info_gives_the_public_build_and_the_open_branches_public_first()
    {
        const string info = "\"740\"\n{\n\t\"common\"\n\t{\n\t\t\"icon\"\t\t\"ab12\"\n\t}\n\t\"depots\"\n\t{\n\t\t\"branches\"\n\t\t{\n" +
            "\t\t\t\"beta\"\n\t\t\t{\n\t\t\t\t\"buildid\"\t\t\"12\"\n\t\t\t}\n" +
            "\t\t\t\"public\"\n\t\t\t{\n\t\t\t\t\"buildid\"\t\t\"10\"\n\t\t\t}\n" +
            "\t\t\t\"staff\"\n\t\t\t{\n\t\t\t\t\"buildid\"\t\t\"13\"\n\t\t\t\t\"pwdrequired\"\t\t\"1\"\n\t\t\t}\n\t\t}\n\t}\n}\n";
        // The public branch gives "10" even though beta (12) and staff (13) are higher. Staff is
        // left out of the branch list because it sets pwdrequired, and public comes first although
        // beta precedes it in the text.
        Assert.Equal("10", BuildIdParser.LatestPublicBuildId(info));
        Assert.Equal("ab12", BuildIdParser.IconHash(info));
        Assert.Equal(new[] { "public", "beta" }, BranchParser.PublicBranches(info));
    }
}
