/// <summary>
/// Holds two version strings as constants, one for Fody and one for Costura.
/// </summary>
class ProcessedByFody
{
    internal const string FodyVersion = "2.0.0";
    internal const string Costura = "1.6.2.0";
}
