/// <summary>
/// Marker class whose two internal constants hold tool version strings.
/// </summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
class ProcessedByFody {
    internal const string FodyVersion = "4.2.1.0";
    internal const string Costura = "3.3.3.0";
    }
