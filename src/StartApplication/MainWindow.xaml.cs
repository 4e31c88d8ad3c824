/*
 * Decides whether the main program has finished its first start after an update. The exe's last
 * write time (UTC, as text) is the expected version, compared with the ProductVersion value the
 * main program writes under the current user's registry key. If they already match, the program is
 * started and the window closes unseen. Otherwise the start button launches it and a 100 ms timer
 * closes the window once the value matches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DVR.Basics;
using Microsoft.Win32;

namespace StartApplication
{
  /// <summary>
  /// Start check after an update: starts the main program and waits until it has registered its version.
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Compared by exact string equality, so the registry value must match the culture-formatted
    /// timestamp text.
    /// </summary>
    private string _productVersion = string.Empty;
    private DispatcherTimer timerCheck = new DispatcherTimer();

    public MainWindow()
    {
      FileInfo mainProgram = new FileInfo("DVR-Studio UHD.exe");
      string productName = "DVR-Studio UHD";
      if (mainProgram != null)
        _productVersion = mainProgram.LastWriteTimeUtc.ToString();

      // The user is asked only when the runtime reports 4.5 or newer and Skins.dll exists; No
      // opens the site and closes, Yes falls through to the normal check.
      if (IsDotNet45() && File.Exists("Skins.dll")
        && MessageBox.Show(
          string.Format("Bitte die neueste Version von der Homepage installieren.\nDiese Version des {0} läuft nur bis .net Version 4.0.\nAuf Ihrem System ist Version 4.5 oder höher installiert.\n\nBitte installieren Sie das {0} über die Website www.studio-vendor.example neu, damit die Programmversion für 4.5 oder neuer installiert wird.\n\nMöchten Sie dennoch versuchen das Programm auszuführen?", productName),
          string.Format("{0}: Falsche .net Version installiert", productName),
          MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
      {
        Process.Start("www.studio-vendor.example");
        Close();
        return;
      }

      // Version already registered: the program is launched and the window closes before
      // InitializeComponent runs.
      if (!GetCheckState())
      {
        StartMainProc();
        Close();
        return;
      }

      InitializeComponent();
      full.Visibility = Visibility.Visible;
      fullSd.Visibility = Visibility.Collapsed;

      IconBitmapDecoder iconDecoder = new IconBitmapDecoder(
        new Uri("pack://application:,,/StartApplication;component/resources/HD4.ico", UriKind.RelativeOrAbsolute),
        BitmapCreateOptions.None, BitmapCacheOption.Default);
      Icon = iconDecoder.Frames[0];

      // Any culture name without "de" gets English texts; otherwise the texts from the markup
      // stay.
      if (!Thread.CurrentThread.CurrentUICulture.ToString().Contains("de"))
      {
        headline.Text = "Firsttime-Startup-Check (after update)";
        BTN_start.Content = "Click here to start";
        hint.Text = "Trouble with starting? Click here.";
      }

      // Only wired here; Button_Click starts the timer, and each tick re-reads the registry.
      timerCheck.Tick += timerCheck_Tick;
      timerCheck.Interval = new TimeSpan(0, 0, 0, 0, 100);
    }

    public void StartMainProc()
    {
      // A launch failure is swallowed, so callers cannot tell whether the program started.
      try
      {
        Process.Start("DVR-Studio UHD.exe");
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// True while the main program has not yet registered the current version.
    /// </summary>
    public bool GetCheckState()
    {
      RegistryHelper registry = new RegistryHelper(Registry.CurrentUser, @"SOFTWARE\Zenvobex\DVR-Studio UHD", RegistryRights.ExecuteKey);
      // Read gives null for a missing or unreadable value, which never equals the timestamp, so
      // the check stays pending.
      return registry.Read("ProductVersion") != _productVersion;
    }

    private void timerCheck_Tick(object sender, EventArgs e)
    {
      if (!GetCheckState())
        Close();
    }

    private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
    {
      Process.Start("http://forum.studio-vendor.example/viewtopic.php?f=29&t=5834");
      Close();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      BTN_start.Visibility = Visibility.Collapsed;
      timerCheck.Start();
      StartMainProc();
    }

    public static bool IsDotNet45()
    {
      // Example: runtime 4.0.30319.18000 gives true; 4.0.30319.1 gives false.
      return Environment.Version.Major == 4 && Environment.Version.Revision > 17000;
    }
  }
}
