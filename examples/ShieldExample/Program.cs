using System;
using System.Windows.Forms;
using Pull.Classes;

namespace ShieldExample {
    /// <summary>
    /// Opens a window with one button that starts an elevated action, adds the shield to it and closes.
    /// </summary>
    class Program {
        [STAThread]
        static void Main() {
            var button = new Button { Text = "Register podcast links", AutoSize = true };
            var form = new Form { Text = "UACShield" };
            form.Controls.Add(button);
            form.Shown += (sender, e) => {
                UACShield.AddShieldToButton(button);
                Console.WriteLine("IsAdmin: {0}", UACShield.IsAdmin());
                Console.WriteLine("FlatStyle: {0}", button.FlatStyle);
                form.Close();
            };
            Application.Run(form);
        }
    }
}
