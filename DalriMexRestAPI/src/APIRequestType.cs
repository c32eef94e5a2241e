/*
 * Lists request kinds; FIRST_API and AUTH share zero, and BAD_API ends the range.
 */
namespace DalriMex.RestAPI
{
    public enum APIRequestType
    {
        FIRST_API = 0, //Begins the valid API values
        AUTH = 0,
        GET_OFFLINE_TOKENS,
        UPDATE_COUNTER,
        PUSH,
        TOKEN_INFO,
        REALMAUTH,
        EMERGENCY_TOKEN,
        BAD_API
    };
}
