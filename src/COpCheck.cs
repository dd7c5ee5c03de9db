/*
 * Gates operations in two ways. A static check lets flash-writing operations run only on a
 * connected, unprotected device and can show a message box explaining a refusal. An instance check
 * takes an Operation value along with its source and destination.
 */
using System.Windows;

namespace WinLibrarian
{
    public class COpCheck
    {
        /// <summary>
        /// Returns true only when hardware is connected and not protected. When the operation is
        /// blocked and ShowDialogOnBlocked is set, one dialog names the reason: the connection is
        /// checked first, then protection. op is used only in the message text.
        /// </summary>
        public static bool CheckFlashWriteOperation(string op, bool ShowDialogOnBlocked)
        {
            bool result = false;

            if (CInteropAccessor.Get().IsConnectedToHardware())
            {
                if (CInteropAccessor.Get().DeviceIsProtected())
                {
                    if (ShowDialogOnBlocked == true)
                    {
                        DisplayProtectionBlockingOpDialog(op);
                    }
                }
                else
                {
                    result = true;
                }
            }
            else
            {
                if (ShowDialogOnBlocked == true)
                {
                    DisplayOpRequiresDeviceConnectionDialog(op);
                }
            }

            return result;
        }

        /// <summary>
        /// Traced case by case, only Operation.NOP returns true. Copy, Cut, Delete and Move with no
        /// destination fail the outer test. Create and Modify on a plain AssetNode, Paste, Drop and
        /// Move with a destination fall into the empty branch. Every other value except NOP reaches
        /// the else with result still false.
        /// </summary>
        public bool OperationCheck(Operation op, object src, object dst)
        {
            bool result = false;

            //  check whether operation is allowed on specified media type
            if (!(op == Operation.Copy ||
            op == Operation.Cut ||
            op == Operation.Delete ||
            (op == Operation.Move && dst == null)))
            {
                if ((op == Operation.Create && (!(src is System.Collections.Generic.List<Patch>) && !(src is Patch) && (src is AssetNode)))
                  || (op == Operation.Modify && (!(src is System.Collections.Generic.List<Patch>) && !(src is Patch) && (src is AssetNode)))
                  || (op == Operation.Paste)
                  || (op == Operation.Drop)
                  || (op == Operation.Move && (dst != null))
                   )
                {
                    // do nothing 
                }
                else
                {
                    if (op == Operation.NOP)
                    {
                        result = true;
                    }
                }
            }
            return result;
        }

        private static void DisplayOpRequiresDeviceConnectionDialog(string op)
        {
            string op_msg = " You must be connected to the MiniNova before " + op + " can be performed.";
            MessageBox.Show(op_msg, "MiniNova status information");
        }

        private static void DisplayProtectionBlockingOpDialog(string op)
        {
            MessageBox.Show("Memory Protect is On, so patches cannot be modified.\n\n" + "To turn off Memory Protect, press the \"GLOBAL\" button on the\n" + "MiniNova hardware, and turn the knob to set \"Protect to \"Off\".\n\n", "MiniNova status information");
        }

    }
}
