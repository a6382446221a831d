namespace Dorrevio.Net.Validation
{
    public static class ValidationMessages
    {
        /// <summary>The prefix of every 400 answer that carries validation messages.</summary>
        public const string ValidationErrorMessageResult = "The request is invalid: ";
    }
}
