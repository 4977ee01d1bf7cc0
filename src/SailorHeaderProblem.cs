namespace Sailor.AI.Integration.McpHost;

/// <summary>
/// The outcome of reading a Sailor header with <see cref="SailorHeaderReader"/>.
/// </summary>
internal enum SailorHeaderProblem
{
    None,
    Missing,
    Multiple,
    Empty,
    TooLarge,
    IllegalCharacter
}
