namespace Shared.Http
{
    public static class HttpResponseCode
    {
        public const int SeeOther = 303;
        public const int BadRequest = 400;
        public const int Unauthorized = 401;
        public const int PaymentRequired = 402;
        public const int NotFound = 404;
        public const int NotAllowed = 405;
        public const int NotAcceptable = 406;
        public const int PreconditionFailed = 412;
        public const int UnprocessableEntity = 422;
        public const int InternalServerError = 500;

        /// <summary>
        /// A status that says the request's input was refused, with the reason in the body.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode is BadRequest or UnprocessableEntity;
        }
    }
}
