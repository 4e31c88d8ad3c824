using System.Windows;

namespace StartApplication
{
  /// <summary>
  /// Application entry; opens the main window.
  /// </summary>
  public partial class App : Application
  {
  }
}
