/*
 * The radar section a dashboard session card belongs to: sessions that need action, today's
 * sessions, and later sessions.
 */
namespace IxreNor.ViewModels
{
    /// <summary>
    /// Section of the session radar a card is listed under.
    /// </summary>
    public enum UpcomingSessionItemKind
    {
        /// <summary>Upcoming session (after today).</summary>
        Upcoming = 0,

        /// <summary>Session dated today.</summary>
        Today = 1,

        /// <summary>Needs action: awaited next date, next step or missing summary.</summary>
        ActionRequired = 2
    }
}
