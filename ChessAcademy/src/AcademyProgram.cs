/*
 * Runs the Academy form in a Windows Forms message loop.
 */
using System; using System.Windows.Forms;
static class AcademyProgram{[STAThread]static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Academy());}}
