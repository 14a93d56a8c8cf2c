/*
 * Reads named inputs each frame into a table of smoothed values, which other code queries by
 * function. Each entry moves toward its raw button or axis reading at a per-second rate, and two
 * modes clamp one-sided axes. While the application lacks focus or input is blocked, every value
 * is held at zero.
 */
using UnityEngine;

public class PlayerInputManager : MonoBehaviour
{
    public static PlayerInputManager Instance { get; private set; }

    /// <summary>
    /// The values double as indexes into InputList, and NUM_INPUTS sets its size, so each new
    /// function needs an entry in Awake.
    /// </summary>
    public enum InputFunction
    {
        DRIVE = 0,
        TURN,
        STRAFE,
        TURN_TURRET,
        MOVE_BARREL,
        FIRE_PRIMARY,

        NUM_INPUTS
    }

    private enum InputType
    {
        BUTTON = 0,
        BUTTON_DEBOUNCE,
        AXIS,
        AXIS_POS_ONLY,
        AXIS_NEG_ONLY
    }

    private class InputObject
    {        
        public string InputID;
        public InputType InputType;
        public float InputValue;
        /// <summary>
        /// Rate per second at which the value moves toward the raw reading; zero makes the value
        /// jump straight to it.
        /// </summary>
        public float InputDelta;

        public InputObject(string ID, InputType type, float delta)
        {
            this.InputID = ID;
            this.InputType = type;
            this.InputValue = 0.0f;
            this.InputDelta = delta;
        }
    };

    private InputObject[] InputList;

    #region Public Methods
    public bool BlockInput { get; set; }
    #endregion

    private void Awake()
    {
        InputList = new InputObject[(int)InputFunction.NUM_INPUTS];

        InputList[(int)InputFunction.DRIVE] = new InputObject("Drive", InputType.AXIS, 1.0f);
        InputList[(int)InputFunction.TURN] = new InputObject("Turn", InputType.AXIS, 1.0f);
        InputList[(int)InputFunction.STRAFE] = new InputObject("Strafe", InputType.AXIS, 1.0f);
        InputList[(int)InputFunction.TURN_TURRET] = new InputObject("TurnTurret", InputType.AXIS, 0.0f);
        InputList[(int)InputFunction.MOVE_BARREL] = new InputObject("MoveBarrel", InputType.AXIS, 0.0f);
        // With a delta of zero and GetButtonDown, FirePrimary reads 1 only on the frame the button
        // is pressed and 0 after that.
        InputList[(int)InputFunction.FIRE_PRIMARY] = new InputObject("FirePrimary", InputType.BUTTON_DEBOUNCE, 0.0f);

        // Set after the table is filled, so Instance never exposes an empty slot.
        Instance = this;
    }

    void Update()
    {
        if (ApplicationManager.hasFocus && !BlockInput)
        {
            for (int i = 0; i < InputList.Length; ++i)
            {
                switch (InputList[i].InputType)
                {
                    case InputType.BUTTON:
                        {
                            InputList[i].InputValue = GetInputDelta(InputList[i].InputValue, Input.GetButton(InputList[i].InputID) ? 1.0f : 0.0f, InputList[i].InputDelta);
                            break;
                        }
                    case InputType.BUTTON_DEBOUNCE:
                        {
                            InputList[i].InputValue = GetInputDelta(InputList[i].InputValue, Input.GetButtonDown(InputList[i].InputID) ? 1.0f : 0.0f, InputList[i].InputDelta);
                            break;
                        }
                    case InputType.AXIS:
                        {
                            InputList[i].InputValue = GetInputDelta(InputList[i].InputValue, Input.GetAxis(InputList[i].InputID), InputList[i].InputDelta);
                            break;
                        }
                    case InputType.AXIS_POS_ONLY:
                        {
                            // Clamps after smoothing, so this mode reports only 0 to 1.
                            InputList[i].InputValue = Mathf.Clamp(GetInputDelta(InputList[i].InputValue, Input.GetAxis(InputList[i].InputID), InputList[i].InputDelta), 0, 1);
                            break;
                        }
                    case InputType.AXIS_NEG_ONLY:
                        {
                            // Reports only -1 to 0, and GetInput flips the sign.
                            InputList[i].InputValue = Mathf.Clamp(GetInputDelta(InputList[i].InputValue, Input.GetAxis(InputList[i].InputID), InputList[i].InputDelta), -1, 0);
                            break;
                        }
                }
            }
        }
        else
        {
            // Drops held values at once instead of ramping them down.
            ClearInputs();
        }
    }

    public float GetInput(InputFunction input)
    {        
        if (InputList[(int)input].InputType == InputType.AXIS_NEG_ONLY)
        {
            // if this input is AXIS_NEG_ONLY, invert so the functions don't need to know
            return -InputList[(int)input].InputValue;
        }
        else
        {
            return InputList[(int)input].InputValue;
        }
    }

    /// <summary>
    /// Moves currentValue toward inputValue by at most delta times the frame time. For example,
    /// delta 1 with 0.02 s frames steps by 0.02, so a held axis reaches 1 from 0 in 50 frames.
    /// </summary>
    private float GetInputDelta(float currentValue, float inputValue, float delta)
    {        
        float deltaActual = delta * Time.deltaTime;
        float newValue = currentValue;

        // Snapping when the gap is smaller than one step keeps the value from overshooting and
        // swinging around the target.
        if ((delta == 0) || (Mathf.Abs(inputValue - currentValue) < deltaActual))
        {
            newValue = inputValue;
        }
        else if (inputValue > currentValue)
        {
            newValue = currentValue + deltaActual;
        }
        else if (inputValue < currentValue)
        {
            newValue = currentValue - deltaActual;
        }

        return newValue;
    }

    private void ClearInputs()
    {
        for (int i = 0; i < InputList.Length; ++i)
        {
            InputList[i].InputValue = 0.0f;
        }
    }
}
