/*
 * Message kinds as numbers; each member after Unknown is one more than the member before it.
 */
namespace DalriMex.Core.Messages
{
    public enum MessageType
    {
        Unknown = 0,
        /// <summary>
        /// The values are implicit, so inserting a member renumbers every member after it. For
        /// example, TokenInfoResponse is 15.
        /// </summary>
        Hello,
        Disconnect,
        Ack,
        Log,
        LoginRequest,
        LoginResponse,
        DynLabelRequest,
        DynLabelResponse,
        LoginInfoChange,
        FetchOfflineOTPRequest,
        FetchOfflineOTPResponse,
        PushNotificationRequest,
        PushNotificationResponse,
        TokenInfoRequest,
        TokenInfoResponse,
        SidRequest,
        SidResponse,
        EmergencyTokenRequest,
        EmergencyTokenResponse,
    }
}
