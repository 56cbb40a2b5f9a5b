using System;
using System.Windows.Forms;

public sealed class MainForm : Form
{
    public MainForm() { throw new NotImplementedException("[window]"); }
}
