/*
 * Tray-icon context for the web application: it resolves the settings and coupon services and
 * throws if either is missing. When the coupon scanner is enabled at startup, it logs the
 * scanner's status. It then shows a printer icon whose Exit item shuts everything down.
 */
using System.Windows.Forms;
using PrintSharp.Services;
using PrintSharp.Utils;

namespace PrintSharp;

public class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly WebApplication _app;

    public TrayApplicationContext(WebApplication app)
    {
        _app = app;

        var settingsService = _app.Services.GetService<ISettingsService>()
            ?? throw new InvalidOperationException("Failed to get settings service");
        var couponService = _app.Services.GetService<ICouponService>()
            ?? throw new InvalidOperationException("Failed to get coupon service");

        if (settingsService.GetSettings().CouponScanner.Enabled)
        {
            _app.Logger.LogInformation("Starting coupon scanner. Coupon scanner status: {status}", couponService.GetStatus());
        }

        _notifyIcon = new NotifyIcon
        {
            Icon = Embedded.GetPrinterIcon(),
            Visible = true,
            Text = "Printer application"
        };

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(
            "Exit",
            null,
            async (_, _) =>
            {
                // Hiding and disposing the icon first removes it from the tray; Application.Exit
                // then ends the Windows Forms message loop after the web app has stopped.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                await _app.StopAsync();
                Application.Exit();
            }
        );

        _notifyIcon.ContextMenuStrip = contextMenu;
    }
}
