/*
 * State of the curse and relic page: the done flags that Load reads, each window's scroll and
 * target, the clock for the shake wobble, and the chosen relic's pop timer.
 */
namespace HerobrineNotRemoved {
    public partial class HNRMenu {

        // ================================================================
        // Pick a curse and a relic
        // ================================================================

        private bool cursesChosen, relicsChosen;
        private float cScroll, cScrollTo, rScroll, rScrollTo;
        private float lTime;
        private string relicPopId;
        private float relicPopAt;
    }
}
