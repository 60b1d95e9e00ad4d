/*
 * Exception that carries an OnlineServiceError code. RestApiClient sets the code from the HTTP
 * status and passes the HttpException as the inner exception.
 */
using System;
using System.Net.Http;
using LicensingAPI.Models;

namespace LicensingAPI.Client
{
    public class RestApiException : Exception
    {
        public enum OnlineServiceError
        {
            LicenceUnknown,
            LicenceAmbiguous,
            LicencePaidOrderNotFound,
            InternalServerError
        }
        public OnlineServiceError ErrorCode { get; set; }

        public RestApiException(OnlineServiceError errorCode)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// The message is empty, so the details come from ErrorCode and the inner exception.
        /// </summary>
        public RestApiException(OnlineServiceError errorCode, Exception exception) : base("", exception)
        {
            this.ErrorCode = errorCode;
        }
    }
}
