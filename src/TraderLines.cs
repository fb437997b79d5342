/*
 * Holds fixed pools of one-line crew dialogue for passing ships, grouped by occasion: greeting,
 * admiring, surprise, honoring, apologizing after a bump, and giving up a berth. A separate set of
 * greeting, apology and berth pools addresses the player as boss or guildmaster. Each pool lists
 * plain lines first and pirate-accent lines after. CloseLines is built during type initialization
 * by joining three other pools, so declaration order matters. The class only holds data and has no
 * selection logic.
 */
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Static and internal, so the pools are shared process-wide and visible only inside this
    /// assembly.
    /// </summary>
    internal static class TraderLines
    {
        /// <summary>
        /// Fifteen entries, nine plain and six pirate-accent. Readonly fixes the array reference
        /// only, so any code in the assembly could still overwrite an element and change what every
        /// later reader sees.
        /// </summary>
        internal static readonly string[] GreetLines = new[]
        {
            "Ahoy, captain! Fair winds to you!", "Well met on the water, friend!",
            "Ho there! Calm seas and full holds!", "A familiar sail! Safe passage, captain.",
            "Ahoy! May your cargo arrive dry.", "Good trading to you, captain!",
            "Ahoy! Good wind on your sails today!", "Hail, captain! May the sea treat you kindly.",
            "Good to see a friendly sail out here!",
            // Pirate-accent greets
            "OI! Nice day fer it, eh?!", "AHOY THERE! Ye look shipshape today!",
            "Oi oi, cap'n! Fair winds, savvy?", "HEY! Don't go rammin' me now, eh!",
            "Ahoy, matey! Grog's on me next port!", "YO HO! Look who's sailin' about!"
        };

        /// <summary>
        /// Nine entries, which become the first nine of CloseLines, indices 0 through 8.
        /// </summary>
        internal static readonly string[] AdmireLines = new[]
        {
            "Now THAT is a captain worth following!", "Look at that trim! Fine sailing, captain!",
            "Every port from here to Chronos speaks of you.", "Fine ship, finer captain!",
            "I'd sail under your flag any day, captain.", "They say your cargo never arrives late!",
            // Pirate
            "BLIMEY! That's a proper fine vessel, that is!",
            "HO HO! Now THAT'S how ye sail a ship!",
            "Wish me old tub sailed like yours, cap'n!"
        };

        /// <summary>
        /// Nine entries, which occupy CloseLines indices 9 through 17.
        /// </summary>
        internal static readonly string[] SurpriseLines = new[]
        {
            "By the winds... is that really you?!", "Wait... THE captain? Out here?!",
            "Blow me down! It's the famous captain!", "Never thought I'd cross your wake!",
            "Crew! Look who it is! No, really, LOOK!", "Is that... it is! Wait till the tavern hears!",
            // Pirate
            "OI! Is that... it IS ye! Blimey!",
            "WELL I'LL BE! The famous cap'n, in me waters!",
            "Pinch me, lads! Am I seein' things?!"
        };

        /// <summary>
        /// Nine entries, which occupy CloseLines indices 18 through 26.
        /// </summary>
        internal static readonly string[] HonorLines = new[]
        {
            "An honor to share the water with you.", "Make way, lads! An honored captain passes.",
            "You honor these waters, captain.", "Our humble boat salutes you, captain!",
            "My grandchildren will hear of this day.", "Please, captain, the water is yours.",
            // Pirate
            "Hats off, lads! Proper legend comin' through!",
            "Make way, ye dogs! Respect the cap'n!",
            "'Tis an honor, cap'n! Truly it is!"
        };

        /// <summary>
        /// Fifteen entries, ten plain and five pirate-accent, worded as a crew owning up to bumping
        /// the captain's ship.
        /// </summary>
        internal static readonly string[] ApologyLines = new[]
        {
            "My deepest apologies, captain!", "Forgive me, captain! Is your hull alright?",
            "A thousand pardons! That was all my fault.", "So sorry! I was admiring your rig.",
            "Terribly sorry! I'll pay for the paint.", "Pardon me, captain! I should have kept clear.",
            "Oh no, captain! Please forgive my clumsiness!", "My fault, captain! I'll keep a better watch.",
            "Sorry! A gust took us. It won't happen again!", "Beg pardon, captain! Clumsy hands at the helm!",
            // Pirate
            "OI, sorry! Me hand slipped on the wheel!",
            "Whoops! That's on me, cap'n! Sorry!",
            "Blimey, sorry! Didn't see ye there!",
            "ARGH! Me fault! Don't tell the harbormaster!",
            "Sorry, cap'n! Too much grog this mornin'..."
        };

        /// <summary>
        /// Eighteen entries, twelve plain and six pirate-accent, worded as a crew yielding a dock
        /// berth and moving off to anchor.
        /// </summary>
        internal static readonly string[] BerthLines = new[]
        {
            "Berth's all yours, captain!", "Making room for you, captain. Moor well!",
            "We'll wait at anchor. The berth is yours!", "Clearing the dock for you, captain!",
            "After you, captain. We'll lie at anchor.", "Take our berth, captain. We're off to anchor.",
            "The best berth for the best captain!", "We'll make way. Welcome to port, captain!",
            "All clear by the office, captain. Moor away!", "Your berth awaits, captain. We'll anchor out.",
            "Room by the office for you, captain!", "You made it in! The dock is yours, captain.",
            // Pirate
            "Oi, cap'n! Berth's all yers! Off I go!",
            "Shove off, lads! Cap'n needs the spot!",
            "Right then! Movin' me tub fer ye!",
            "All yers, cap'n! We'll bob about at anchor.",
            "Clear the dock, ye lubbers! Cap'n's comin'!",
            "Here, have me spot! I owe ye one!"
        };

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below AdmireLines,
        /// SurpriseLines and HonorLines. If it were moved above them, it would read null,
        /// Enumerable.Concat would throw ArgumentNullException, and the whole type would fail to
        /// initialize. ToArray copies the strings into a new array, so later element changes in the
        /// source pools do not show up here. The result has 9 + 9 + 9 = 27 entries.
        /// </summary>
        internal static readonly string[] CloseLines = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(AdmireLines, SurpriseLines), HonorLines));

        /// <summary>
        /// Eight entries, six plain and two pirate-accent, spoken to the player as boss or
        /// guildmaster rather than captain.
        /// </summary>
        internal static readonly string[] FleetGreetLines = new[]
        {
            "Ahoy, boss! Your fleet salutes you!", "Fair winds, boss! The hold is full!",
            "Good to see the guildmaster on the water!", "All well aboard, chief. Profit's on the way!",
            "The crew sends their regards, guildmaster!", "Another fat haul, boss! Clerk'll be grinnin'!",
            // Pirate
            "OI, BOSS! We're makin' ye rich out here!",
            "Ahoy, boss! Yer ship's runnin' sweet as rum!"
        };

        /// <summary>
        /// Eight entries, six plain and two pirate-accent, the boss-addressed counterpart of
        /// ApologyLines.
        /// </summary>
        internal static readonly string[] FleetApologyLines = new[]
        {
            "Sorry, boss! Please don't dock my wages!", "Blimey, chief! Bumped yer own ship, I did!",
            "Of all the ships to hit... the guildmaster's!", "Beg pardon, chief! Eyes front from now on!",
            "Sorry, boss! Don't tell the clerk!", "My fault, boss. The repairs are on us.",
            // Pirate
            "ARGH! Rammed the boss! I'm done for...",
            "Sorry, chief! Take it out o' me grog ration!"
        };

        /// <summary>
        /// Eight entries, six plain and two pirate-accent, the boss-addressed counterpart of
        /// BerthLines.
        /// </summary>
        internal static readonly string[] FleetBerthLines = new[]
        {
            "The chief's berth! Making way, lads!", "Your berth, boss. We'll wait at anchor.",
            "Clearing the dock for the guildmaster!", "Movin' off, boss! Moor up by the office, eh!",
            "Make way, lads! The boss is coming in!", "Welcome home, guildmaster! The berth is yours.",
            // Pirate
            "Right, boss! Movin' out fer ye!",
            "Oi, lads! Boss is here! Off to anchor, quick!"
        };
    }
}
