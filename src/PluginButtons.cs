/*
 * Adds one entry to the POS plugins menu that shows a popup about the pairing state of the
 * plugin's Liqpay HTTP client. The registration returned by AddButtonToPluginsMenu is held in a
 * CompositeDisposable and released in Dispose. The handler reads plugin state on every click, so
 * the message reflects the state at that moment.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Devices;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Localization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using System.Reactive.Disposables;
using RenviNo.SyrvePOS.SmartGuardPlugin;

namespace LiqpayQRCodesPlugin
{
    class PluginButtons : IDisposable
    {
        private readonly CompositeDisposable subscriptions;
        LiqpayQRCodesPlugin plugin;

        public PluginButtons(LiqpayQRCodesPlugin plugin)
        {
            this.plugin = plugin;

            // The button label is localized once, at construction, with the plugin name as an
            // argument.
            this.subscriptions = new CompositeDisposable(
                PluginContext.Operations.AddButtonToPluginsMenu(
                        plugin.l10n.GetString(
                            "btn-pairing-code",
                            TranslationService.Args("plugin", LiqpayQRCodesPlugin.PLUGIN_NAME)
                        ),
                    x =>
                    {
                        string msg = null;
                        // A null client, configuration or code all give the same
                        // "alert-pairing-none" message. This order of checks means each member is
                        // only read once its parent is known to be non-null.
                        if (plugin.liqpayQrCodesHttpClient == null)
                        {
                            msg = plugin.l10n.GetString("alert-pairing-none");
                        }
                        else if (plugin.liqpayQrCodesHttpClient.companyConfiguration == null) {
                            msg = plugin.l10n.GetString("alert-pairing-none");
                        }
                        else if (plugin.liqpayQrCodesHttpClient.companyConfiguration.Code == null)
                        {
                            msg = plugin.l10n.GetString("alert-pairing-none");
                        }
                        else if (!plugin.liqpayQrCodesHttpClient.companyConfiguration.Peered)
                        {
                            // A code exists but pairing is not done yet, so the code is passed in
                            // as the "code" argument for the user to see.
                            msg = plugin.l10n.GetString(
                                "alert-pairing-code",
                                TranslationService.Args("code", plugin.liqpayQrCodesHttpClient.companyConfiguration.Code)
                            );
                        }
                        else
                        {
                            msg = plugin.l10n.GetString("alert-pairing-well");
                        }
                        // The popup is titled with the plugin name and shows whichever message the
                        // branches above chose.
                        x.Item1.ShowOkPopup(
                            LiqpayQRCodesPlugin.PLUGIN_NAME,
                            msg
                        );
                    }
                )
            );

        }

        public void Dispose()
        {
            // Releases the menu button registration added in the constructor.
            subscriptions.Dispose();
        }
    }
}
