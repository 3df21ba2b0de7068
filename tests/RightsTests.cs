/*
 * Checks, in one xUnit test, how the combined rights values of the gateway, group, host,
 * operation, session and settings flag enums relate to single rights and to each other. Each
 * assert builds or masks flags with |, & and ~, so changing any enum bit breaks it.
 */
using ProxySDKv10;
using Xunit;

namespace Tests
{
    public class RightsTests
    {
        [Fact]
        public void BundlesHoldTheRightsTheirCommentsList()
        {
            var view = GatewayRights.gatewayConnect | GatewayRights.gatewayReadActiveClients | GatewayRights.gatewayReadActiveRecordings | GatewayRights.gatewayReadActiveMasters | GatewayRights.gatewayReadActiveHosts | GatewayRights.gatewayReadAuditLogs | GatewayRights.gatewayReadActiveConcurrentUsers;
            Assert.Equal(GatewayRights.gatewayViewInformationGeneral, view);
            // HasFlag(view) is true only when every bit of view is also set, so the modify bundle
            // must include the whole view bundle.
            Assert.True(GatewayRights.gatewayModifyInformationGeneral.HasFlag(view));
            Assert.False(GatewayRights.gatewayAllRights.HasFlag(GatewayRights.gatewayCreateGroups));
            // Passes when at least one bit of the v802 bundle is missing from the current
            // all-rights value.
            Assert.False(GatewayRights.gatewayAllRights.HasFlag(GatewayRights.v802_gatewayAllRights));

            Assert.Equal(GroupRights.groupRead | GroupRights.groupModify, GroupRights.groupModifyGeneral);
            Assert.False(GroupRights.v802_groupAllRights.HasFlag(GroupRights.groupCreate));

            Assert.Equal(HostRights.hostViewOnlyGeneral | HostRights.hostRemoteControl | HostRights.hostTakeInputControl, HostRights.hostRemoteControlGeneral);
            Assert.Equal(HostRights.hostFullControlGeneral | HostRights.hostTerminalAsSystem, HostRights.hostAllRights);
            Assert.Equal(HostRights.v510_hostAllRights | HostRights.hostChat, HostRights.v60_hostAllRights);
            // The two names must share one value.
            Assert.Equal(HostRights.hostTerminalAsSystem, HostRights.hostServicesAsSystem);

            // Clearing the two file rights from all rights must leave exactly full control.
            Assert.Equal(OperationRights.operationAllRights & ~(OperationRights.operationRecordToFile | OperationRights.operationConnectToFile), OperationRights.operationFullControlGeneral);

            // An AND of zero means the two values share no bit.
            Assert.Equal((SessionRights)0, SessionRights.sessionAllRights & SessionRights.sessionModify);
            Assert.Equal(SessionRights.sessionRead | SessionRights.sessionPlay, SessionRights.sessionFullUserGeneral);

            // The bundle also holds a raw bit that no named member covers here.
            Assert.Equal(SettingsRights.settingsReadLicenses | SettingsRights.settingsWriteLicenses | SettingsRights.settingsReadAccounts | SettingsRights.settingsWriteAccounts | SettingsRights.settingsReadIdentities | SettingsRights.settingsWriteIdentities | (SettingsRights)0x20000, SettingsRights.settingsSubscriptionAdminGeneral);
            Assert.Equal((SettingsRights)0, SettingsRights.settingsViewSettingsGeneral & (SettingsRights.settingsWrite | SettingsRights.settingsAccessPIMSettings));
        }
    }
}
