/*
 * Static holder that lets other classes reach the main window's log queue.
 */
namespace VControl.work
{
    class Common
    {
        public static MainWindow mainWindow;
    }
}
