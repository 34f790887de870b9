namespace JalvoLia.MoneyRush;

/// <summary>
/// The values travel as ints in the network payloads; 1 is red and 2 blue, as in the winner codes.
/// </summary>
internal enum MoneyRushTeam
{
    None = 0,
    Red = 1,
    Blue = 2
}
