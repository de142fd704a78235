namespace Sellanix.Logic;

/// <summary>A save slot or save data the library could not read, move, or write.</summary>
public sealed class SavesException : Exception
{
    /// <summary>
    /// Only a message is carried, so the text is what gets shown to the user.
    /// </summary>
    public SavesException(string message) : base(message) { }
}
