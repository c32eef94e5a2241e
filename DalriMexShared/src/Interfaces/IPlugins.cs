/*
 * Declares the contracts a plugin implements: each plugin names and versions itself, carries a
 * Guid and gets Starting and Stopping calls, and each further interface adds one capability
 * (configuration, authentication, token fetching, push approval) whose steps answer with a
 * BooleanResult.
 */
using System;
using DalriMex.Shared.Types;

namespace DalriMex.Shared.Interfaces
{
    public interface IPluginBase
    {
        string Name { get; }
        string Description { get; }
        string Version { get; }
        Guid Uuid { get; }
        void Starting();
        void Stopping();
    }

    public interface IPluginConfiguration : IPluginBase
    {
        void Configure();
    }

    public interface IPluginAuthentication : IPluginBase
    {
        BooleanResult AuthenticateUser(SessionProperties properties);
    }

    public interface IPluginFetchTokens : IPluginBase
    {
        BooleanResult FetchTokens(FetchTokensInfo ftInfo, FetchTokensActivityInfo prevResults);
        BooleanResult FetchEmergencyToken(FetchTokensInfo ftInfo, FetchTokensActivityInfo prevResults);
        BooleanResult GetTokenInfo(TokenInfo info, TokenInfoActivityInfo prevResults);
    }

    public interface IPluginPushNotification : IPluginBase
    {
        BooleanResult HandlePushNotification(PushNotificationInfo info, PushNotificationActivityInfo act);
    }
}
