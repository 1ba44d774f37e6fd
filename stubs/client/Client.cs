/*
 * Stand-in for the game client, which can't be had here: one window with a title and the folder it
 * runs in, open until the player closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class Client {
    [STAThread]
    private static void Main() {
        var form = new Form { Text = "Cliente (substituto)", ClientSize = new Size(640, 360) };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Cliente do jogo (substituto)\n" + Environment.CurrentDirectory });
        Application.Run(form);
    }
}
