/*
 * Keeps the live restaurant and terminal for the plug-in and exposes their names in forms the
 * fiscal service can use. Two BehaviorSubjects hold the current restaurant and terminal, seeded
 * from the host when the class first loads. The two Subscribe methods feed host change
 * notifications into those subjects and must be called for any updates to arrive. The
 * PropertiesChanged streams then emit only real changes after the seed value.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaEs.Helpers
{
    internal static class RestaurantInfoManager
{
        internal static ITerminalsGroup CurrentGroup => CurrentGroupInternal.Value;
        internal static IRestaurant CurrentRestaurant => CurrentRestaurantInternal.Value;
        /// <summary>
        /// Skip(1) drops the value the BehaviorSubject replays on subscribe, so subscribers see
        /// only later changes.
        /// </summary>
        internal static IObservable<IRestaurant> RestaurantPropertiesChanged =>
            CurrentRestaurantInternal.Skip(1);

        internal static IDisposable SubscribeRestaurantChanges()
        {
            // The current restaurant is pushed first as the comparison baseline, so a notification
            // whose legal fields match it is dropped by DistinctUntilChanged. Skip(1) then removes
            // that baseline, so the subject never re-emits its own value. City and ZipCode are
            // compared together as a nested pair inside the key.
            return PluginContext.Notifications.RestaurantChanged.StartWith(CurrentRestaurantInternal.Value)
                .DistinctUntilChanged(r => (r.LegalName,
                    r.LegalAddress,
                    r.TaxId,
                    r.AccountingReasonCode,
                    r.DepartmentCode,
                    r.RegistrationNumber,
                    r.LegalAddressDetailed?.Country,
                    (r.LegalAddressDetailed?.City,
                    r.LegalAddressDetailed?.ZipCode)))
                .Skip(1)
                .Subscribe(CurrentRestaurantInternal);

        }

        internal static string GetCurrencySymbol()
        {
            return CurrentRestaurant.Currency.FormatInfo.CurrencySymbol;
        }

        internal static string GetCompanyName()
        {
            return CurrentRestaurant.LegalName;
        }

        internal static string TransactionLocation
        {
            get
            {
                // Spaces and tabs are removed rather than trimmed, so "Main Hall" gives
                // "MainHall". A null code, or one that is only whitespace, gives null.
                var parts = CurrentRestaurant?.DepartmentCode?.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                if (parts == null) return null;

                string concatenated = string.Join(string.Empty, parts);
                return !concatenated.Equals(string.Empty) ? concatenated : null;
            }
        }

        internal static ITerminal CurrentTerminal => CurrentTerminalInternal.Value;
        internal static IObservable<ITerminal> TerminalPropertiesChanged =>
           CurrentTerminalInternal.Skip(1);

        internal static IDisposable SubscribeTerminalChanges()
        {
            // Only notifications about this terminal pass, and only a change of Name counts as a
            // change.
            return PluginContext.Notifications.TerminalChanged.Select(args => args.Entity)
                .Where(t => t.Equals(CurrentTerminal))
                .StartWith(CurrentTerminalInternal.Value)
                .DistinctUntilChanged(t => t.Name)
                .Skip(1)
                .Subscribe(CurrentTerminalInternal);
        }

        /// <summary>
        /// Spaces and tabs are removed the same way, so "Bar 1" becomes "Bar1".
        /// </summary>
        internal static string TransactionTerminal => string.Join(string.Empty, CurrentTerminal.Name.Split(Separators, StringSplitOptions.RemoveEmptyEntries));

        private static readonly char[] Separators = { ' ', '\t' };
        private static readonly Lazy<ITerminalsGroup> CurrentGroupInternal = new Lazy<ITerminalsGroup>(() => PluginContext.Operations.GetHostTerminalFromDatabase().Group);
        /// <summary>
        /// Static initializers run in textual order, so CurrentGroupInternal must stay above this
        /// line, because this line reads CurrentGroup.
        /// </summary>
        private static readonly BehaviorSubject<IRestaurant> CurrentRestaurantInternal = new BehaviorSubject<IRestaurant>(CurrentGroup.Restaurant);
        private static readonly BehaviorSubject<ITerminal> CurrentTerminalInternal = new BehaviorSubject<ITerminal>(PluginContext.Operations.CurrentTerminal);
    }


}
