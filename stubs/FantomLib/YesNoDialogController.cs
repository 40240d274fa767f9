// Stand-in for FantomLib's Android native Yes/No dialog: Show() records that the dialog is up; the host answers
// it, which fires the OnYes or OnNo event that the scene wired.
using UnityEngine;
using UnityEngine.Events;

namespace FantomLib
{
    public class YesNoDialogController : MonoBehaviour
    {
        public UnityEvent OnYes = new UnityEvent();
        public UnityEvent OnNo = new UnityEvent();

        // The dialog that is up, if any.
        public static YesNoDialogController Shown { get; internal set; }

        public void Show()
        {
            Shown = this;
            Stubs.Recorder.Record("dialog up: " + name);
        }

        public static void Answer(bool yes)
        {
            YesNoDialogController dialog = Shown;
            Shown = null;
            if (dialog) (yes ? dialog.OnYes : dialog.OnNo).Invoke();
        }
    }
}
