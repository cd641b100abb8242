namespace CydaNex.ViewModels
{
    /// <summary>
    /// Delegate for text validation functions used with <see cref="ValidatableText"/>.
    /// </summary>
    /// <remarks>If text isn't valid, <paramref name="errorMessage"/> should contain a description of the error.</remarks>
    /// <param name="input">Text to validate.</param>
    /// <param name="errorMessage">If text is invalid an error message is set showing why.</param>
    /// <returns>True if <paramref name="input"/> is valid, False otherwise.</returns>
    internal delegate bool TextValidator(string input, out string errorMessage);
}
