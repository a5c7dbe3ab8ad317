// Stand-in for Unity's Input System (UnityEngine.InputSystem): actions whose controls the host presses, releases and sets.
using System;

namespace UnityEngine.InputSystem;

public class InputActionReference
{
    public InputAction action { get; private set; }
    public static InputActionReference Create(InputAction action) => new() { action = action };
}

public class InputAction
{
    public struct CallbackContext { }
    private object _value;
    public event Action<CallbackContext> started, performed, canceled;
    public T ReadValue<T>() where T : struct => _value is T value ? value : default;

    // The host sets the control's value, as a stick held in a direction.
    public void SetValue(object value) => _value = value;
    // The host presses the button: the action starts and is performed.
    public void Press()
    {
        started?.Invoke(default);
        performed?.Invoke(default);
    }
    // The host releases the button: the action is canceled.
    public void Release() => canceled?.Invoke(default);
}
