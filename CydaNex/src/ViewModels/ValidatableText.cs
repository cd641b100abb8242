/*
 * Pairs a bindable text value with a validation result: each accepted change to Text runs the
 * supplied validator, whose message fills Error and whose inverted return sets HasError. Validate
 * reruns the same check on demand.
 */
using System;
using CydaNex.Bases;
using Xamarin.Forms;
namespace CydaNex.ViewModels
{
    class ValidatableText : BindableObjectBase
    {
        private readonly TextValidator _onValidate;
        private string _text;
        private bool _hasError;
        private string _error;

        public string Text
        {
            get => _text;
            set
            {
                // Validation runs only when SetProperty returns true, so a rejected assignment
                // leaves Error and HasError untouched.
                if (SetProperty(ref _text, value))
                    UpdateValidation();
            }
        }

        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        public string Error
        {
            get => _error;
            set => SetProperty(ref _error, value);
        }

        public ValidatableText(TextValidator onValidate)
            : this(null, onValidate)
        {
        }

        public ValidatableText(string initialValue, TextValidator onValidate)
        {
            _onValidate = onValidate ?? throw new ArgumentNullException(nameof(onValidate));
            // The field is assigned directly, bypassing the setter, so no validation runs here;
            // HasError stays false until Text changes or Validate is called.
            _text = initialValue;
            _error = null;
            _hasError = false;

            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(Error));
            OnPropertyChanged(nameof(HasError));
        }

        public void Validate() => UpdateValidation();

        private void UpdateValidation()
        {
            var isValid = _onValidate(_text, out var errorMessage);

            // Error is assigned before HasError, so handlers reacting to HasError already see the
            // new message.
            Error = errorMessage;
            HasError = !isValid;
        }
    }
}
