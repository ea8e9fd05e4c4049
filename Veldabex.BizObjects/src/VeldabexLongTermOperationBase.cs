using System;
using Veldabex.BizObjects;
using WELRODOR.Utils;

/// <summary>
/// Base class for long running tasks performed in background.
/// </summary>
public abstract class VeldabexLongTermOperationBase : LongTermOperationBase
{

    #region internals

    protected Mandator _mandator;
    protected AppUser _user;
    private bool _displaySteps;

    private int _currentStep = 1;
    private int _stepCount = 1;

    private int _mininum;
    private int _maximum = 100;
    private int _value;

    private string _text = string.Empty;

    #endregion internals

    #region properties
    public bool DisplaySteps
    {
        get { return _displaySteps; }
        set { _displaySteps = value; }
    }

    public int CurrentStep
    {
        get { return _currentStep; }
        set { _currentStep = value; }
    }
    public int StepCount
    {
        get { return _stepCount; }
        set { _stepCount = value; }
    }
    public int Mininum
    {
        get { return _mininum; }
        set
        {
            // The clamp compares against the old minimum before the new one is stored, so Value is
            // not adjusted against the incoming value.
            if (_value < _mininum)
                _value = _mininum;

            _mininum = value;
        }
    }
    public int Maximum
    {
        get { return _maximum; }
        set
        {
            // The clamp compares against the old maximum before the new one is stored, so Value is
            // not adjusted against the incoming value.
            if (_value > _maximum)
                _value = _maximum;

            _maximum = value;
        }
    }
    public string Text
    {
        get { return _text; }
        set { _text = value; }
    }
    public int Value
    {
        get { return _value; }
        set { _value = value; }
    }
    public int Percent
    {
        // Maps Value from the Minimum to Maximum range onto 0 to 100, truncated. For example,
        // Minimum 0, Maximum 200 and Value 50 give 25. Equal Minimum and Maximum make the divisor
        // zero, which yields a double infinity or NaN before the int cast.
        get { return (int)((_value - _mininum) * 100d / (_maximum - _mininum)); }
    }

    #endregion properties

    /// <summary>
    /// Ctor implicitly needing a user and a mandator.
    /// </summary>
    /// <param name="mandator">Mandator</param>
    /// <param name="user">User</param>
    protected VeldabexLongTermOperationBase(Mandator mandator, AppUser user)
    {
        _mandator = mandator;
        _user = user;
    }

    /// <summary>
    /// Raises progress event.
    /// </summary>
    /// <param name="value">Progress value</param>
    /// <param name="msg">Feedback message</param>
    /// <param name="ProgressDelegate">Method to invoke on progress event.</param>
    public void OnProgress(int value, string msg, LongTermOperationFeedbackDelegate ProgressDelegate)
    {
        _value = value;
        // The text is stored before the delegate runs, so the delegate can read the current Text
        // through the sender.
        _text = ProcessMessage(msg);

        if (ProgressDelegate != null)
            ProgressDelegate(this, false, Percent, _text, null);
    }

    /// <summary>
    /// Raises finish event.
    /// </summary>
    /// <param name="msg">Text message</param>
    /// <param name="result">Result object</param>
    /// <param name="ProgressDelegate">Method to invoke on progress event.</param>
    public void OnFinish(string msg, object result, LongTermOperationFeedbackDelegate ProgressDelegate)
    {
        // Steps are switched off first so the final message carries no step prefix.
        DisplaySteps = false;
        _text = ProcessMessage(msg);
        _value = _maximum;

        //Cancel return object to send NULL.
        if (result == null)
            result = string.Empty;

        if (ProgressDelegate != null)
            ProgressDelegate(this, true, 100, _text, result);
    }

    /// <summary>
    /// Raises finish event.
    /// </summary>
    /// <param name="msg">Text message</param>
    /// <param name="exc">Result object</param>
    /// <param name="ProgressDelegate">Method to invoke on progress event.</param>
    public void OnError(string msg, Exception exc, LongTermOperationFeedbackDelegate ProgressDelegate)
    {
        // The error path reports completion at 100 percent, like finish, but passes the exception,
        // or null, as the result.
        DisplaySteps = false;
        _text = ProcessMessage(msg);
        _value = _maximum;

        object result = null;

        if (exc != null)
            result = exc;

        if (ProgressDelegate != null)
            ProgressDelegate(this, true, 100, _text, result);
    }

    /// <summary>
    /// Process message used for finish and progress events.
    /// </summary>
    /// <param name="msg">Message text</param>
    /// <returns>Processed string</returns>
    public string ProcessMessage(string msg)
    {
        // When DisplaySteps is on, the localized step string is prefixed to the message. A null
        // msg throws on StartsWith.
        string newMsg = this.DisplaySteps ? CreateStepString(CurrentStep) : "";

        // A leading colon marks the rest of the message as a resource key that is looked up for
        // the current user.
        if (msg.StartsWith(":"))
            newMsg += _user.ResourceString(msg.Substring(1));
        else
            newMsg += msg;

        return newMsg;
    }


    /// <summary>
    /// Create a step display in form of (1/5)
    /// </summary>
    public string CreateStepString(int step)
    {
        // The resource format receives the step as {0} and StepCount as {1}.
        return string.Format(_user.ResourceStringWithSeparator("AdminTool.General.VeldabexLongTermOperationBase.Step"), step, StepCount);
    }
}
