using System.Collections.Generic;

namespace Sellanix.Logic;

/// <summary>
/// Something that happened during a build, as reported by the build's output.
/// </summary>
public abstract record BuildEvent
{
	/// <summary>A pipeline stage started - "Now doing: compile".</summary>
	public sealed record Stage(string Id, string Text) : BuildEvent;
	/// <summary>The full-build percentage moved - "kind of 37% done now".</summary>
	public sealed record Progress(double Fraction) : BuildEvent;
	/// <summary>How much work the build has - "2 changed out of 5".</summary>
	public sealed record Plan(int Changed, int Total) : BuildEvent;
	/// <summary>A file was rebuilt - "Title.cs compiled, took 1.1 seconds".</summary>
	public sealed record FileBuilt(string Name, double Seconds, string How) : BuildEvent;
	/// <summary>The estimated time left changed, in seconds.</summary>
	public sealed record Eta(int Seconds) : BuildEvent;
	/// <summary>A full build's total and compile time in seconds, plus the previous total if known.</summary>
	public sealed record Times(int TotalSeconds, int CompileSeconds, int? PreviousSeconds) : BuildEvent;
	/// <summary>The build is finished - the folder holding its output.</summary>
	public sealed record Done(string Folder) : BuildEvent;
	/// <summary>The build fell over - "error MSB3073: the command exited with code 1".</summary>
	public sealed record Error(string Text) : BuildEvent;
	/// <summary>A 'sellanix check' line - "required tools present" (ok, text).</summary>
	public sealed record Check(bool Ok, string Text) : BuildEvent;
	/// <summary>sellanix check reported a requirement isn't there.</summary>
	public sealed record NotPrepared(string Line) : BuildEvent;
	/// <summary>Time spent per pipeline stage, in seconds.</summary>
	public sealed record StageTimes(IReadOnlyDictionary<string, double> Seconds) : BuildEvent;
	/// <summary>Any build line that matched nothing else - echoed so nothing is swallowed.</summary>
	public sealed record Plain(string Line) : BuildEvent;
}
