using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Sellanix.Logic;

/// <summary>
/// Turns the lines the build process writes into events.
///
/// Lines starting "@@" carry the build's status; any other line is passed on as plain text. An
/// unrecognized "@@" line is passed on as plain text too.
///
/// The "@@" words:
/// <list type="bullet">
/// <item>stage NAME TEXT: moving to the named step</item>
/// <item>progress 0.42: how far through the current step</item>
/// <item>plan N TOTAL: compiling N of TOTAL files</item>
/// <item>file HOW SECONDS NAME: one file and its time</item>
/// <item>eta SECONDS: the estimated seconds left</item>
/// <item>times LIFT COMPILE SHADERS: the measured stage timings</item>
/// <item>check ok NAME or check bad NAME: one check passing, or not</item>
/// <item>done FOLDER, error TEXT: the ends</item>
/// </list>
/// A line may instead be the plain-text line saying the shaders were not prepared now, or the line
/// listing the build's steps and their times.
/// </summary>
public static class BuildProtocol
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string NotPreparedStart = "the shaders were not prepared now";
    private const string StepsStart = "the build's steps: ";

    public static BuildEvent Parse(string line)
    {
        if (line.StartsWith("@@", StringComparison.Ordinal))
        {
            // Only the first space splits the verb from the rest, so "@@done" with no space gives
            // verb "done" and an empty rest.
            var sep = line.IndexOf(' ');
            var verb = sep < 0 ? line[2..] : line[2..sep];
            var rest = sep < 0 ? "" : line[(sep + 1)..];
            var p = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "stage" when p.Length >= 1:
                    // The text is whatever follows the name, trimmed, so it may hold spaces; a
                    // name alone gives "".
                    return new BuildEvent.Stage(p[0], rest.Length > p[0].Length ? rest[p[0].Length..].Trim() : "");
                case "progress" when p.Length >= 1 && double.TryParse(p[0], NumberStyles.Float, Inv, out var f):
                    // Out-of-range progress is clamped: 1.7 becomes 1 and -0.2 becomes 0.
                    return new BuildEvent.Progress(Math.Clamp(f, 0, 1));
                // Counts are parsed with the current culture, unlike the decimals below; exactly
                // two words are needed.
                case "plan" when p.Length == 2 && int.TryParse(p[0], out var c) && int.TryParse(p[1], out var t):
                    return new BuildEvent.Plan(c, t);
                // Exactly three words, so a file name holding a space fails and the line falls
                // through as plain text.
                case "file" when p.Length == 3 && double.TryParse(p[1], NumberStyles.Float, Inv, out var fs):
                    return new BuildEvent.FileBuilt(p[2], fs, p[0]);
                case "eta" when p.Length >= 1 && double.TryParse(p[0], NumberStyles.Float, Inv, out var e):
                    // Rounds to the nearest whole second, with ties going to the even number: 12.5
                    // gives 12 and 13.5 gives 14.
                    return new BuildEvent.Eta((int)Math.Round(e));
                case "times" when p.Length == 3
                              && double.TryParse(p[0], NumberStyles.Float, Inv, out var lf)
                              && double.TryParse(p[1], NumberStyles.Float, Inv, out var cf)
                              && double.TryParse(p[2], NumberStyles.Float, Inv, out var sf):
                    // A negative shaders time means there was none.
                    return new BuildEvent.Times((int)lf, (int)cf, sf < 0 ? null : (int)sf);
                // Done and error have no guard, so an empty folder or text still ends the build.
                case "done":
                    return new BuildEvent.Done(rest.Trim());
                case "error":
                    return new BuildEvent.Error(rest);
                case "check" when p.Length >= 1 && (p[0] == "ok" || p[0] == "bad"):
                    // The name starts one character past "ok"/"bad" without trimming, so extra
                    // spaces stay in it.
                    return new BuildEvent.Check(p[0] == "ok", rest.Length > p[0].Length ? rest[(p[0].Length + 1)..] : "");
            }
            // Guarded cases that fail and unknown verbs all end up here, so a bad "@@" line never
            // throws.
            return new BuildEvent.Plain(line);
        }
        if (line.StartsWith(NotPreparedStart, StringComparison.Ordinal))
            return new BuildEvent.NotPrepared(line);
        if (line.StartsWith(StepsStart, StringComparison.Ordinal))
            return new BuildEvent.StageTimes(ParseSteps(line[StepsStart.Length..]));
        return new BuildEvent.Plain(line);
    }

    /// <summary>
    /// Turns the "NAME 1:25, NAME 0:15, ..." text into step name -> seconds.
    /// Each piece is a step name, a space, and the step's time as min:sec or hh:mm:sec.
    /// </summary>
    public static IReadOnlyDictionary<string, double> ParseSteps(string text)
    {
        var dict = new Dictionary<string, double>();
        foreach (var piece in text.Split(", "))
        {
            // The time must be the last word and have two or three colon parts; pieces that don't
            // match are skipped silently.
            var m = Regex.Match(piece.Trim(), @"^(.*\S)\s+([0-9]{1,9}(?::[0-9]{1,2}){1,2})$");
            if (m.Success)
            {
                // Each part multiplies what came before by 60: "1:25" is 85 and "1:02:03" is 3723.
                double sec = m.Groups[2].Value.Split(':').Aggregate(0.0, (acc, x) => acc * 60 + int.Parse(x, CultureInfo.InvariantCulture));
                // A repeated step name keeps the last time.
                dict[m.Groups[1].Value] = sec;
            }
        }
        return dict;
    }
}
