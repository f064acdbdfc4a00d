/*
 * Stands in for the front program's API: attributes, exceptions and the UI a plug-in uses.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// A device operation failed; the front program shows the message to the user.
    /// </summary>
    public class DeviceException : Exception
    {
        public DeviceException(string message, params object[] args)
            : base(args.Length == 0 ? message : string.Format(message, args))
        {
        }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry = true)
            : base(message)
        {
        }
    }

    public class ExternalOperationFailedException : Exception
    {
        public ExternalOperationFailedException(string message)
            : base(message)
        {
        }
    }
}

namespace Brarovo.Front.Api.UI
{
    /// <summary>
    /// Dialogs on the screen the operation was started from.
    /// </summary>
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        bool ShowYesNoPopup(string title, string message);
        /// <returns>The text typed, or null when the user cancels.</returns>
        string ShowKeyboard(string title);
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum ButtonPlace
    {
        /// <summary>A switch on the payment screen.</summary>
        PaymentScreen,
        /// <summary>A button on the order screen; pressed with the order open.</summary>
        OrderScreen,
        /// <summary>An entry of the plug-ins menu.</summary>
        PluginsMenu
    }

    public sealed class ButtonClickArgs
    {
        public ButtonClickArgs(IOrder order, IViewManager viewManager)
        {
            Order = order;
            ViewManager = viewManager;
        }

        /// <summary>The order on screen, or null where there is none.</summary>
        public IOrder Order { get; }
        public IViewManager ViewManager { get; }
    }

    /// <summary>
    /// A button a plug-in added; disposing it removes it.
    /// </summary>
    public interface IButton : IDisposable
    {
        bool IsChecked { get; set; }
    }
}
