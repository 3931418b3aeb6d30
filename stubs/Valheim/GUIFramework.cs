// Stand-in for Valheim's GUI framework (assembly_guiutils, namespace GUIFramework): the game's input field and
// dropdown, thin subclasses of the TextMeshPro controls.
using System;
using TMPro;
using UnityEngine.Events;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField
    {
        public UnityEvent<string> OnInputSubmit = new UnityEvent<string>();

        // No on-screen keyboard on this machine.
        public static bool VirtualKeyboardOpen => false;
    }

    public class GuiDropdown : TMP_Dropdown
    {
        // The stand-in's dropdown never opens its list, so this is never raised.
        public event Action<bool> OnExpandedStateChange;
    }
}
