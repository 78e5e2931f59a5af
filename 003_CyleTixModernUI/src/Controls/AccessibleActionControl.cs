namespace CyleTix.ModernUI.Controls;

/// <summary>
/// Base of the painted buttons (FlatButton, NavItem): a focusable tab stop that screen readers see
/// as a push button, and that Enter, Space or the accessible default action click like the mouse.
/// </summary>
internal class AccessibleActionControl : Control
{
    public AccessibleActionControl()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (Enabled && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space))
        {
            e.Handled = true;
            OnClick(EventArgs.Empty);
        }
        base.OnKeyDown(e);
    }

    // Enter would otherwise go to the form's accept button before reaching the control.
    protected override bool IsInputKey(Keys keyData) =>
        keyData == Keys.Enter || keyData == Keys.Space || base.IsInputKey(keyData);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (CanFocus) Focus();
        base.OnMouseDown(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnTextChanged(EventArgs e) { AccessibleName = Text; Invalidate(); base.OnTextChanged(e); }

    protected override AccessibleObject CreateAccessibilityInstance() => new ActionAccessibleObject(this);

    private sealed class ActionAccessibleObject : ControlAccessibleObject
    {
        private readonly AccessibleActionControl _owner;
        public ActionAccessibleObject(AccessibleActionControl owner) : base(owner) { _owner = owner; }
        public override string DefaultAction => "Press";
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override void DoDefaultAction()
        {
            if (_owner.Enabled) _owner.OnClick(EventArgs.Empty);
        }
    }
}
