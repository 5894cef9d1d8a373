/*
 * Turns a port profile, the assigned ports and the source launch arguments into an instance plan.
 * Each profile port with an assigned number either renders its argument template into the argument
 * string or becomes a config edit carrying the port. The save setting is handled the same way,
 * using the label's slug as its value. Each argument template goes through ArgTemplate.Strip
 * before ArgTemplate.Render appends its rendered form, and the edits are later written by the
 * config writer.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Fenrania.Core.Instances;

public static class InstancePlanner
{
    public static InstancePlan Plan(PortProfile profile, PortAssignment ports, string sourceArgs, string label)
    {
        var args  = sourceArgs ?? "";
        var edits = new List<ConfigEdit>();
        var slug  = Slug(label);

        foreach (var p in profile.Ports)
        {
            // Profile ports with no assigned number add neither an argument nor an edit.
            if (!ports.Ports.TryGetValue(p.Name, out var port)) continue;
            switch (p.Inject)
            {
                case ArgInject a when !string.IsNullOrWhiteSpace(a.Template):
                    args = ArgTemplate.Strip(args, a.Template);
                    args = (args + " " + ArgTemplate.Render(a.Template, port.ToString())).Trim();
                    break;
                case ConfigInject c:
                    edits.Add(new ConfigEdit(c.File, c.Key, port.ToString(), c.Kind));
                    break;
            }
        }

        // Save-isolation — per-instance save path. The save name uses the same slug
        // as the instance label.
        if (profile.Save is { Inject: ArgInject sa } && !string.IsNullOrWhiteSpace(sa.Template))
        {
            args = ArgTemplate.Strip(args, sa.Template);
            args = (args + " " + ArgTemplate.Render(sa.Template, slug)).Trim();
        }
        else if (profile.Save is { Inject: ConfigInject sc })
            edits.Add(new ConfigEdit(sc.File, sc.Key, slug, sc.Kind));

        return new InstancePlan(args, edits, ports);
    }

    // Filesystem-safe instance label.
    public static string Slug(string label)
    {
        if (string.IsNullOrWhiteSpace(label)) return "instance";
        // Runs of anything outside a-z and 0-9 become one dash, and dashes at either end are
        // trimmed. For example, "My Server #2" becomes "my-server-2", and "!!!" becomes empty and
        // so falls back to "instance".
        var slug = Regex.Replace(label.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return string.IsNullOrEmpty(slug) ? "instance" : slug;
    }
}
