/*
 * Attached to an Entry, this behavior undoes any edit that makes the text longer than MaxLength by
 * putting back the text from before the change.
 */
using Xamarin.Forms;

namespace fenravio.Extensions
{
    public class EntryLengthValidatorBehavior : Behavior<Entry>
    {
        public int MaxLength
        {
            get;
            set;
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEntryTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= OnEntryTextChanged;
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            Entry entry = (Entry)sender;

            // Null text skips the check. MaxLength defaults to 0, so if it is never set, every
            // edit that leaves the text non-empty is reverted.
            if (entry.Text?.Length > MaxLength)
            {
                // Unsubscribing around the reset keeps the restore from firing this handler again.
                entry.TextChanged -= OnEntryTextChanged;
                entry.Text = e.OldTextValue;
                entry.TextChanged += OnEntryTextChanged;
            }

        }
    }
}
