/*
 * Starts the desktop app by preparing SQLite and WinForms, installing global error handlers and
 * initializing the database, then shows a splash screen for five seconds. After that it loops
 * through sign-in, a license check and the main window. The loop goes back to sign-in when the
 * license check fails or the main window closes with a sign-out request. It exits when sign-in is
 * cancelled or the main window closes any other way, and a database initialization failure ends it
 * before the splash.
 */
using System;
using System.Windows.Forms;
using BillingApp.Database;
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Services;
using Microsoft.Data.Sqlite;

namespace BillingApp;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Sets up the native SQLite provider, which must happen before DatabaseInitializer first
        // opens a connection.
        SQLitePCL.Batteries.Init();
        ApplicationConfiguration.Initialize();

        // UI-thread exceptions are logged and shown while the message loop keeps running;
        // AppDomain-level exceptions below are only logged.
        Application.ThreadException += (_, e) =>
        {
            Logger.Error("Unhandled UI exception", e.Exception);
            MessageBox.Show($"An error occurred: {e.Exception?.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Logger.Error("Unhandled exception", ex);
        };

        try
        {
            DatabaseInitializer.Initialize();
        }
        catch (Exception ex)
        {
            Logger.Error("Database initialization failed", ex);
            MessageBox.Show($"Failed to initialize database: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        using (var splash = new SplashForm())
        {
            splash.Show();
            Application.DoEvents();
            System.Threading.Thread.Sleep(5000);
        }

        while (true)
        {
            // With the AuthService shown, this always completes at once with null, so every pass
            // of the loop shows the sign-in form.
            var user = AppServices.AuthService.TryResumeValidPortalSessionAsync().GetAwaiter().GetResult();
            if (user is null)
            {
                using var login = new LoginForm();
                if (login.ShowDialog() != DialogResult.OK || login.LoggedInUser is null)
                    break;
                user = login.LoggedInUser;
            }

            // Run on the thread pool: the splash and sign-in forms installed the UI context on
            // this thread, and waiting on it here would deadlock the check's continuations.
            var (licOk, licError, _) = Task.Run(() => AppServices.LicenseService.ValidateLicenseAsync()).GetAwaiter().GetResult();
            // A failed check returns to sign-in instead of exiting; a passing check that still
            // carries a message is shown below as a warning.
            if (!licOk)
            {
                MessageBox.Show(licError, "License", MessageBoxButtons.OK, MessageBoxIcon.Error);
                continue;
            }

            if (!string.IsNullOrEmpty(licError))
            {
                MessageBox.Show(licError, "License Reminder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            var main = new MainForm(user);
            Application.Run(main);
            // Closing the main window without a sign-out request ends the loop and the program; a
            // sign-out goes back to sign-in.
            if (!main.RequestedSignOut) break;
        }
    }
}
