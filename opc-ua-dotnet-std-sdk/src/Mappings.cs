/*
 * Converts enum values received over IPC into the gateway's own client-side types and into the OPC
 * UA stack's server-side types. Client and server mappings of the same input can differ: the
 * server side replaces two of the security policies, while the client side keeps them. Every
 * switch throws InvalidOperationException for a value it does not list.
 */
using Serilog;
using System;
using IPC;
using IPC.PluginToUAG;
using kepserver_ua_connection;

namespace opc_ua_dotnet_std_sdk
{
    internal static class Mappings
    {
        /// <summary>
        /// Maps to the client connection's MessageMode; SignAndEncrypt becomes SignEncrypt.
        /// </summary>
        public static MessageMode ClientInterfaceMapMessageMode(IPC.PluginToUAG.MessageMode messageMode) =>
            messageMode switch
            {
                IPC.PluginToUAG.MessageMode.NoneMm => MessageMode.None,
                IPC.PluginToUAG.MessageMode.Sign => MessageMode.Sign,
                IPC.PluginToUAG.MessageMode.SignAndEncrypt => MessageMode.SignEncrypt,
                _ => throw new InvalidOperationException($"Unexpected message mode - '{messageMode}'"),
            };

        /// <summary>
        /// Takes the same three cases as the client mapping but produces the OPC UA stack's
        /// MessageSecurityMode for the server interface.
        /// </summary>
        public static Opc.Ua.MessageSecurityMode ServerInterfaceMapMessageMode(IPC.PluginToUAG.MessageMode messageMode) =>
            messageMode switch
            {
                IPC.PluginToUAG.MessageMode.NoneMm => Opc.Ua.MessageSecurityMode.None,
                IPC.PluginToUAG.MessageMode.Sign => Opc.Ua.MessageSecurityMode.Sign,
                IPC.PluginToUAG.MessageMode.SignAndEncrypt => Opc.Ua.MessageSecurityMode.SignAndEncrypt,
                _ => throw new InvalidOperationException($"Unexpected message mode - '{messageMode}'"),
            };

        /// <summary>
        /// Covers all six client policies, including Basic128Rsa15 and Basic256, which
        /// GetSecurityPolicyURI later turns into stack URIs.
        /// </summary>
        public static SecurityPolicy ClientInterfaceMapSecurityPolicy(SecurityPolicyUri securityPolicy) =>
            securityPolicy switch
            {
                SecurityPolicyUri.NoneSp => SecurityPolicy.None,
                SecurityPolicyUri.Basic256Sha256 => SecurityPolicy.Basic256Sha256,
                SecurityPolicyUri.Aes128Sha256Rsaoaep => SecurityPolicy.Aes128_Sha256_Rsa_Oaep,
                SecurityPolicyUri.Aes256Sha256Rsapss => SecurityPolicy.Aes256_Sha256_Rsa_Pss,
                SecurityPolicyUri.Basic128Rsa15 => SecurityPolicy.Basic128Rsa15,
                SecurityPolicyUri.Basic256 => SecurityPolicy.Basic256,
                _ => throw new InvalidOperationException($"Unexpected security policy - '{securityPolicy}'"),
            };

        /// <summary>
        /// Produces the value for CommunicationSettings.DiscardOldest: true for DiscardOldest,
        /// false for DiscardNewest.
        /// </summary>
        public static bool ClientInterfaceMapDiscardPolicyOverride(DiscardPolicy discardPolicy) =>
            discardPolicy switch
            {
                DiscardPolicy.DiscardOldest => true,
                DiscardPolicy.DiscardNewest => false,
                _ => throw new InvalidOperationException($"Unexpected discard policy - '{discardPolicy}'"),
            };

        /// <summary>
        /// Basic256 and Basic128Rsa15 are handled before the switch: each is logged as a warning
        /// and replaced by the Basic256Sha256 URI. That leaves the switch to cover only the four
        /// remaining policies; Basic256, for example, yields the same URI as Basic256Sha256.
        /// </summary>
        public static string ServerInterfaceMapSecurityPolicy(SecurityPolicyUri securityPolicy)
        {
            if (securityPolicy == SecurityPolicyUri.Basic256 || securityPolicy == SecurityPolicyUri.Basic128Rsa15)
            {
                Log.Warning($"Security policy '{securityPolicy}' is deprecated. Using the default 'Basic256Sha256' instead");
                return Opc.Ua.SecurityPolicies.Basic256Sha256;
            }

            return securityPolicy switch
            {
                SecurityPolicyUri.NoneSp => Opc.Ua.SecurityPolicies.None,
                SecurityPolicyUri.Basic256Sha256 => Opc.Ua.SecurityPolicies.Basic256Sha256,
                SecurityPolicyUri.Aes128Sha256Rsaoaep => Opc.Ua.SecurityPolicies.Aes128_Sha256_RsaOaep,
                SecurityPolicyUri.Aes256Sha256Rsapss => Opc.Ua.SecurityPolicies.Aes256_Sha256_RsaPss,
                _ => throw new InvalidOperationException($"Unexpected security policy - '{securityPolicy}'"),
            };
        }

        /// <summary>
        /// UsernamePassword maps to UserName and X509Certificate maps to Certificate; Anonymous
        /// keeps its name.
        /// </summary>
        public static UserIdentityPolicy MapUserIdentityPolicy(IPC.PluginToUAG.UserIdentityPolicy userIdentityPolicy) =>
            userIdentityPolicy switch
            {
                IPC.PluginToUAG.UserIdentityPolicy.Anonymous => UserIdentityPolicy.Anonymous,
                IPC.PluginToUAG.UserIdentityPolicy.UsernamePassword => UserIdentityPolicy.UserName,
                IPC.PluginToUAG.UserIdentityPolicy.X509Certificate => UserIdentityPolicy.Certificate,
                _ => throw new InvalidOperationException($"Unexpected identity policy - '{userIdentityPolicy}'"),
            };

    }
}
