/*
 * Defines a fixed catalogue of audit events, each pairing a numeric code and a title with a
 * description text. The constructor is private, so the only instances are the static readonly
 * fields below. Several descriptions hold composite-format placeholders such as {0} and {1}.
 * DateTime is not stored: it is computed from the local clock on every read, so two reads of the
 * same event can return different values.
 */
using Brarovo.Front.Api.EfstaEs.Extensions;

namespace Brarovo.Front.Api.EfstaEs.EfstaEsProtocol
{
    internal sealed class AuditEvent
    {
        /// <summary>
        /// Only title and description are checked: a null for either throws ArgumentNullException,
        /// while any int is accepted as the code.
        /// </summary>
        private AuditEvent(int code, string title, string description)
        {
            Code = code;
            Title = title ?? throw new System.ArgumentNullException(nameof(title));
            Description = description ?? throw new System.ArgumentNullException(nameof(description));
        }

        internal int Code { get; }

        internal string Title { get; }

        internal string Description { get; }
        /// <summary>
        /// Uses local time (Now, not UtcNow), formatted by the ToSortableString extension, and is
        /// recomputed on each access rather than fixed when the event was created.
        /// </summary>
        internal string DateTime => System.DateTime.Now.ToSortableString();

        /// <summary>
        /// Codes are not unique: every start-type event uses 80 with the same title, and every
        /// stop-type event uses 40. Only the description tells plugin, register and user events
        /// apart.
        /// </summary>
        internal static readonly AuditEvent PluginStarted =
            new AuditEvent(80, "Starting up the terminal, connecting, logging in", "EFSTA Plugin Started");

        internal static readonly AuditEvent PluginStopped =
            new AuditEvent(40, "Stopping the terminal, disconnecting, logging off", "EFSTA Plugin Stopped");

        internal static readonly AuditEvent CashRegisterStarted =
            new AuditEvent(80, "Starting up the terminal, connecting, logging in", "EFSTA Fiscal Register Started");

        internal static readonly AuditEvent CashRegisterStopped =
            new AuditEvent(40, "Stopping the terminal, disconnecting, logging off", "EFSTA Fiscal Register Stopped");

        internal static readonly AuditEvent UserLogon =
            new AuditEvent(80, "Starting up the terminal, connecting, logging in", "User {0} Logged In");

        internal static readonly AuditEvent UserLogout =
            new AuditEvent(40, "Stopping the terminal, disconnecting, logging off", "User {0} Logged Out");

        internal static readonly AuditEvent PrinterUnavailable =
            new AuditEvent(150, "Printer unavailable", "Printer is unavailable");

        /// <summary>
        /// The placeholder order is fixed: {0} is the bill duplicate number and {1} is the order
        /// number.
        /// </summary>
        internal static readonly AuditEvent BillChequeDuplicate =
            new AuditEvent(155, "Duplicate of a note (bill)", "Bill duplicate #{0} printed for order #{1}");

        internal static readonly AuditEvent BillChequeCanceled =
            new AuditEvent(
                324,
                "Abandonment of a validated note (bill)",
                "Guest bill cancellation on order #{0} created on {1}");

        internal static readonly AuditEvent OrderDeleted =
            new AuditEvent(320, "Abandonment of a commercial sale (transaction) not yet recorded", "Order #{0} created on {1} deleted");

        /// <summary>
        /// Takes three format arguments, and the order number goes last, in {2}.
        /// </summary>
        internal static readonly AuditEvent OrderItemDeleted =
            new AuditEvent(323, "Cancellation of an article line", "Item {0} {1} deleted from the order #{2}");

        internal static readonly AuditEvent CafeSessionClosed =
            new AuditEvent(170, "Treatment of cash register closure and balance", "Cash shift closure #{0} opened at {1}");

        /// <summary>
        /// Major version changes use 250 and minor ones use 255. App and plugin events share the
        /// same code and title and differ only in the description text.
        /// </summary>
        internal static readonly AuditEvent AppMajorVersionChanged =
            new AuditEvent(250, "Installation of a new major version of the software", "New app version installed {0}");

        internal static readonly AuditEvent AppMinorVersionChanged =
            new AuditEvent(255, "Installation of a new minor version of the software", "New app version installed {0}");

        internal static readonly AuditEvent PluginMajorVersionChanged =
            new AuditEvent(250, "Installation of a new major version of the software", "New plugin version installed {0}");

        internal static readonly AuditEvent PluginMinorVersionChanged =
            new AuditEvent(255, "Installation of a new minor version of the software", "New plugin version installed {0}");

        internal static readonly AuditEvent RestaurantPropertiesChanged =
            new AuditEvent(410, "Change of data regarding the identification of the taxable company or agent",
                "Store properties changed");

        /// <summary>
        /// Codes 70 and 120 mark the start and end of degraded mode. The 123 and 125 events that
        /// follow mark the start and end of resending queued data.
        /// </summary>
        internal static readonly AuditEvent ConnectionLost =
            new AuditEvent(70, "Start of degraded mode (offline, ...)", "Connection to EFR service lost");

        internal static readonly AuditEvent ConnectionRestored =
            new AuditEvent(120, "End of degraded mode", "Connection to EFR service restored");

        internal static readonly AuditEvent SyncStarted =
            new AuditEvent(123, "Forced data forwarding to the central system",
                "Start sending data queue to EFR after reconnection");

        internal static readonly AuditEvent SyncEnded =
            new AuditEvent(125, "Centralization of data after the end of the downgraded mode",
                "All data synced with EFR after reconnection");
    }
}
