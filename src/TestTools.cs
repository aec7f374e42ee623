/*
 * Debug aid that walks every open form and all of its nested controls, printing to the console
 * each control whose InvokeRequired is true, that is, one created on a thread other than the
 * caller's. With aShowWrongOnesOnly false, the other controls are listed too.
 */
using System.Windows.Forms;

namespace Gartetix.GartetixX.Tools {
    public class TestTools {
        #region TESTTOOLS
        public static void TestUiControls(bool aShowWrongOnesOnly = true) { 
            for (int i = 0; i < Application.OpenForms.Count; i++) {
                Form openForm = Application.OpenForms[i];
                foreach (Control item in openForm.Controls) {
                    TestUiControlsControl(openForm, item, aShowWrongOnesOnly);
                }
            }
        }

        /// <summary>
        /// Checks this control, then recurses depth-first into its children.
        /// </summary>
        private static void TestUiControlsControl(Form aForm, Control aControl, bool aShowWrongOnesOnly) {
            if (aControl.InvokeRequired) {
                System.Console.WriteLine("Different thread: " + aForm.Name + " -> " + aControl.Name);
            } else if (!aShowWrongOnesOnly) {
                System.Console.WriteLine("Correct thread: " + aForm.Name + " -> " + aControl.Name);
            }
            foreach (Control innerControl in aControl.Controls) {
                TestUiControlsControl(aForm, innerControl, aShowWrongOnesOnly);
            }
        }

        #endregion
    }
}
