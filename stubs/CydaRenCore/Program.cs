// Stand-in for CydaRenCore.exe, the launcher core whose window CydaRen.exe lays its view into
// (the maker's other program, not part of this project). A plain 1280×764 window titled
// "Pelraren" that shows the arguments it was given and ends when closed.
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class CydaRenCore
{
    [STAThread]
    private static void Main(string[] args)
    {
        using (Form window = new Form())
        {
            window.Text = "Pelraren";
            window.ClientSize = new Size(1280, 764);
            window.BackColor = Color.FromArgb(8, 15, 21);
            window.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(216, 229, 237),
                Font = new Font("Segoe UI", 14),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Launcher Pelraren\nArguments : " + string.Join(" ", args)
            });
            Application.Run(window);
        }
    }
}
