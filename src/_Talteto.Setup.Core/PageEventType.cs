/*
 * Page events, one for each IWizardPage callback except CanClose.
 */
namespace _Talteto.Setup.Core {
    public enum PageEventType
    {
        MoveBack,
        MoveNext,
        Cancel,
        Finish,
        Entering,
        Entered,
        PageLoaded
    }
}
