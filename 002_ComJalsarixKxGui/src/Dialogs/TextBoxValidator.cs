using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// This class provides a quite simplified but sufficient (for our use cases) input validation mechanism.
    /// Setting validators (each of which basically is a delegate that gets the text to test)
    /// will make the text box report invalid inputs as soon as the Validating event will be fired
    /// (which usually will be the case when the text box loses focus).
    /// 
    /// Rules can be stacked. The Validating event
    /// handler will sequentially test the text for all rules in array order. If a rule will
    /// detect an invalid text the remaining rules will be skipped. If a rule will succeed on testing the text
    /// the next rule will be tested. If all rules succeeded in validating
    /// the text will be accepted.
    /// 
    /// Basic usage:
    /// new TextBoxValidator( textBox, new TextBoxValidator.Validator[] { delegate( string text )
    /// {
    ///     return string.IsNullOrEmpty( text ) ? "text must not be empty" : "";
    /// } } );
    /// 
    /// Stacked validation rules:
    /// new TextBoxValidator( textBox, new TextBoxValidator.Validator[] { delegate( string text )
    /// {
    ///     return string.IsNullOrEmpty( text ) ? "text must not be empty" : "";
    /// }, delegate( string text )
    /// {
    ///     return text.EndsWith("omg!") ? " text must not end with \"omg!\"" : "";
    /// } } );
    /// </summary>
    public class TextBoxValidator
    {
        public delegate string Validator( string text );

        /// <summary>
        /// The validator array is held by reference and is never copied or checked, so a null array
        /// throws on the first TextChanged or Validating event and a null entry throws when it is
        /// reached.
        /// </summary>
        public TextBoxValidator(TextBoxBase textBox, Validator[] v)
        {
            validators = v;
            textBox.Validating += new System.ComponentModel.CancelEventHandler(textBox_Validating);
            textBox.TextChanged += new EventHandler(textBox_TextChanged);
        }

        /// <summary>
        /// Clearing the error here only happens when an error is already shown, so typing never
        /// raises a new error before focus is lost; it can only remove one once every rule passes.
        /// </summary>
        private void textBox_TextChanged(object sender, EventArgs e)
        {
            TextBoxBase tb = (TextBoxBase)sender;
            if (!string.IsNullOrEmpty( errProvider.GetError( tb ) ))
            {
                // if there is already an error before the text has changed then reset the error
                // if all validators pass
                if (Array.TrueForAll(validators, delegate(Validator v)
                {
                    // Every rule runs here, with no early exit, so rules must be cheap and free of
                    // side effects; a null return counts as a pass, the same as an empty string.
                    return string.IsNullOrEmpty(v(tb.Text)); }))
                {
                    errProvider.SetError(tb, string.Empty);
                }
            }
        }

        /// <summary>
        /// The Cancel flag is never set, so focus may still leave the box with invalid text; the
        /// error icon is the only feedback.
        /// </summary>
        private void textBox_Validating(object sender, CancelEventArgs e)
        {
            TextBoxBase tb = (TextBoxBase)sender;
            for (int i = 0; i<validators.Length; ++i)
            {
                string err = validators[i](tb.Text);
                if (!string.IsNullOrEmpty(err))
                {
                    errProvider.SetError(tb, err);
                    // Stopping at the first failing rule means only one message is shown, and the
                    // array order decides which message wins.
                    return;
                }
            }
            // Passing an empty string clears the icon; this also runs for an empty validator
            // array, so that text is always accepted.
            errProvider.SetError(tb, string.Empty);
        }

        private Validator[] validators;
        /// <summary>
        /// One provider per validator instance, so several text boxes sharing a validator share its
        /// icon handling.
        /// </summary>
        private ErrorProvider errProvider = new ErrorProvider();
    }
}
