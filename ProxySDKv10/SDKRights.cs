namespace ProxySDKv10
{
	/// <summary>
	/// Bitmask enumeration for the available gateway rights.
	/// </summary>
	public enum GatewayRights
	{
		/// <summary>
		/// Allows the agent to connect to the gateway.
		/// </summary>
		gatewayConnect = 0x1,
		/// <summary>
		/// Allows the agent to read the active clients.
		/// </summary>
		gatewayReadActiveClients = 0x2,
		/// <summary>
		/// Allows the agent to modify the active clients (e.g, disconnect a client).
		/// </summary>
		gatewayModifyActiveClients = 0x4,
		/// <summary>
		/// Allows the agent to view the active recordings.
		/// </summary>
		gatewayReadActiveRecordings = 0x8,
		/// <summary>
		/// Allows the agent to modify the active recordings (e.g., start/stop recording, defer recording).
		/// </summary>
		gatewayModifyActiveRecordings = 0x10,
		/// <summary>
		/// Allows the agent to view active masters.
		/// </summary>
		gatewayReadActiveMasters = 0x20,
		/// <summary>
		/// Allows the agent to modify active masters.
		/// </summary>
		gatewayModifyActiveMasters = 0x40,
		/// <summary>
		/// Allows the agent to send inter process communication data (IPC).
		/// </summary>
		gatewaySendIPCData = 0x80,
		/// <summary>
		/// Allows the agent to read active hosts.
		/// </summary>
		gatewayReadActiveHosts = 0x100,
		/// <summary>
		/// Allows the agent to modify active hosts.
		/// </summary>
		gatewayModifyActiveHosts = 0x200,
		/// <summary>
		/// Allow the agent to manage hosts. Managing hosts includes the following operations:
		/// remotely install or uninstall the Remote Control, Monitor,  or MSI packages on hosts; remotely change, reset,
		/// or send host configuration; view host logs; remotely restart hosts; and remotely execute host reports.
		/// </summary>
		gatewayManageHosts = 0x400,
		/// <summary>
		/// Allows the agent to create groups.
		/// </summary>
		gatewayCreateGroups = 0x800,
		/// <summary>
		/// Allows the agent to read the audit logs.
		/// </summary>
		gatewayReadAuditLogs = 0x1000,
		/// <summary>
		/// Allows the agent to view active concurrent users.
		/// </summary>
		gatewayReadActiveConcurrentUsers = 0x2000,
		/// <summary>
		/// The v-prefixed bundles carry bits 0x20000 to 0x80000, which no gateway right names. v50
		/// (0xE0F67) lacks 0x8, 0x10, 0x80, 0x1000 and 0x2000. v70 fills every bit up to 0x800, and
		/// v802 adds 0x1000 and 0x2000.
		/// </summary>
		v50_gatewayAllRights = 0xE0F67,
		v70_gatewayAllRights = 0xE0FFF,
		v802_gatewayAllRights = 0xE3FFF,
		/// <summary>
		/// gatewayAllRights (0x637FF) holds every named right except gatewayCreateGroups (0x800),
		/// plus bits 0x20000 and 0x40000 but not 0x80000. It is therefore not a superset of
		/// v802_gatewayAllRights. It has the same value as gatewayFullControlGeneral, so ToString
		/// may return either name.
		/// </summary>
		gatewayAllRights = 0x637FF,
		gatewayFullControlGeneral = 0x637FF,
		/// <summary>
		/// This holds gatewayConnect and the read bits 0x2, 0x8, 0x20, 0x100, 0x1000 and 0x2000.
		/// All of them are also in gatewayModifyInformationGeneral.
		/// </summary>
		gatewayViewInformationGeneral = 0x312B,
		/// <summary>
		/// 0x33FF is every right from 0x1 to 0x200 plus 0x1000 and 0x2000, without
		/// gatewayManageHosts or gatewayCreateGroups.
		/// </summary>
		gatewayModifyInformationGeneral = 0x33FF,
		/// <summary>
		/// This has the same value as gatewayConnect.
		/// </summary>
		gatewayConnectFromMasterGeneral = 0x1,
	}

	/// <summary>
	/// Bitmask enumeration for the available group rights.
	/// </summary>
	public enum GroupRights
	{
		/// <summary>
		/// Allows the agent to view the group object.
		/// </summary>
		groupRead = 0x1,
		/// <summary>
		/// Allow the agent to modify the group object.
		/// </summary>
		groupModify = 0x2,
		/// <summary>
		/// Allows the agent to create child groups.
		/// </summary>
		groupCreate = 0x4,
		/// <summary>
		/// 0xF0003 omits groupCreate, while groupAllRights includes groupCreate but not bit
		/// 0x80000.
		/// </summary>
		v802_groupAllRights = 0xF0003,
		groupAllRights = 0x70007,
		groupFullControlGeneral = 0x70007,
		groupModifyGeneral = 0x3,
		/// <summary>
		/// Delete is the read bit plus the unnamed bit 0x10000, the same 0x10001 pattern as
		/// sessionDeleteGeneral.
		/// </summary>
		groupDeleteGeneral = 0x10001,
		groupVisibleGeneral = 0x1,
	}

	/// <summary>
	/// Bitmask enumeration for the available rights to a host object.
	/// </summary>
	public enum HostRights
	{
		/// <summary>
		/// Allows the agent to view the host object and start sessions.
		/// </summary>
		hostRead = 0x1,
		/// <summary>
		/// Allows the agent to connect to the host object.
		/// </summary>
		hostConnect = 0x2,
		/// <summary>
		/// Allows the agent to request remote view on the host.
		/// </summary>
		hostRemoteView = 0x4,
		/// <summary>
		/// Allows the agent to request remote control on the host.
		/// </summary>
		hostRemoteControl = 0x8,
		/// <summary>
		/// Allows the agent to read file transfer on the host.
		/// </summary>
		hostFileTransferRead = 0x10,
		/// <summary>
		/// Allows the agent to  write file transfer on the host.
		/// </summary>
		hostFileTransferWrite = 0x20,
		/// <summary>
		/// Allows the agent to request remote printing on the host.
		/// </summary>
		hostRemotePrinting = 0x40,
		/// <summary>
		/// Allows the agent to read data from the host's clipboard.
		/// </summary>
		hostClipboardRead = 0x80,
		/// <summary>
		/// Allows the agent to write data to the host's clipboard.
		/// </summary>
		hostClipboardWrite = 0x100,
		/// <summary>
		/// Allows the agent to enable recording on the host.
		/// </summary>
		hostStartRecording = 0x200,
		/// <summary>
		/// Allows the agent to take input control (e.g., mouse, keyboard) from the host.
		/// </summary>
		hostTakeInputControl = 0x400,
		/// <summary>
		/// Bypasses all limits for actions on hosts, including permission confirmations on hosts and website notifications.
		/// </summary>
		hostAdmin = 0x800,
		/// <summary>
		/// Allows the agent to start text chat on the host.
		/// </summary>
		hostChat = 0x1000,
		/// <summary>
		/// Allows the agent to request remote management on the host.
		/// </summary>
		hostRemoteManagement = 0x2000,
		/// <summary>
		/// Neither bit is in any v-prefixed bundle. hostSpeaker is in hostAllRights and in most
		/// General roles, while hostBypassConnectionPermission is in no bundle at all.
		/// </summary>
		hostSpeaker = 0x4000,
		hostBypassConnectionPermission = 0x8000,
		/// <summary>
		/// Allows the agent to request remote desktop session on the host.
		/// </summary>
		hostRemoteTerminal = 0x100000,
		/// <summary>
		/// Allows the agent to request remote software deployment  on the host.
		/// </summary>
		hostSoftwareDeployment = 0x200000,
		/// <summary>
		/// Allows the agent to transfer files on the host as a System Service.
		/// </summary>
		hostFileTransferAsSystem = 0x400000,
		/// <summary>
		/// Allows the agent to request remote management connection to the host as a System Service.
		/// </summary>
		hostRemoteManagementAsSystem = 0x800000,
		/// <summary>
		/// Allows the agent to request remote terminal as a System Service on the host.
		/// </summary>
		hostTerminalAsSystem = 0x1000000,
		/// <summary>
		/// Each version bundle extends the previous one over the same unnamed 0xF0000 bits. v50
		/// lacks hostStartRecording, v510 adds it, v60 adds hostChat and v802 adds
		/// hostRemoteManagement.
		/// </summary>
		v50_hostAllRights = 0xF0DFF,
		v510_hostAllRights = 0xF0FFF,
		v60_hostAllRights = 0xF1FFF,
		v802_hostAllRights = 0xF3FFF,
		/// <summary>
		/// 0x1177FFF is hostFullControlGeneral plus hostTerminalAsSystem. It leaves out
		/// hostBypassConnectionPermission, hostSoftwareDeployment, hostFileTransferAsSystem and
		/// hostRemoteManagementAsSystem.
		/// </summary>
		hostAllRights = 0x1177FFF,
		/// <summary>
		/// 0x107FFF is every bit from 0x1 to 0x4000 plus hostRemoteTerminal. hostFullControlGeneral
		/// adds only the unnamed bits 0x10000 to 0x40000.
		/// </summary>
		hostFullUserGeneral = 0x107FFF,
		hostFullControlGeneral = 0x177FFF,
		/// <summary>
		/// This is hostViewOnlyGeneral plus hostRemoteControl and hostTakeInputControl. Both roles
		/// include hostSpeaker and hostStartRecording.
		/// </summary>
		hostRemoteControlGeneral = 0x460F,
		hostViewOnlyGeneral = 0x4207,
		hostFileTransferGeneral = 0x33,
		hostRemoteAdminGeneral = 0x801,
		hostRemoteManagementGeneral = 0x2803,
		/// <summary>
		/// This has the same value as hostTerminalAsSystem alone; it holds neither of the other
		/// AsSystem bits.
		/// </summary>
		hostServicesAsSystem = 0x1000000,
	}

	/// <summary>
	/// Bitmask enumeration for the available operation rights.
	/// </summary>
	public enum OperationRights
	{
		/// <summary>
		/// Allows the agent to record a session to a file.
		/// </summary>
		operationRecordToFile = 0x1,
		/// <summary>
		/// Allows the agent to connect to a session file.
		/// </summary>
		operationConnectToFile = 0x2,
		/// <summary>
		/// Allows the agent to import sessions to the gateway.
		/// </summary>
		operationImportSession = 0x4,
		/// <summary>
		/// Allows the operator to view the gateway log files.
		/// </summary>
		operationDiagnosticAccess = 0x8,
		/// <summary>
		/// Allows the operator to run an integrity check.
		/// </summary>
		operationIntegrityCheck = 0x10,
		/// <summary>
		/// 0xE000F covers the first four operation rights and leaves out operationIntegrityCheck.
		/// </summary>
		v802_operationAllRights = 0xE000F,
		operationAllRights = 0x6001F,
		/// <summary>
		/// 0x6001C is operationAllRights without operationRecordToFile and operationConnectToFile,
		/// so full control does not grant the session-file rights.
		/// </summary>
		operationFullControlGeneral = 0x6001C,
	}

	/// <summary>
	/// Bitmask enumeration for the available session rights.
	/// </summary>
	public enum SessionRights
	{
		/// <summary>
		/// Allows the agent to view an existing session object.
		/// </summary>
		sessionRead = 0x1,
		/// <summary>
		/// Allows the agent to play back a session.
		/// </summary>
		sessionPlay = 0x2,
		/// <summary>
		/// Allows the agent to modify an existing session (e.g., assign a session to another user).
		/// </summary>
		sessionModify = 0x4,
		/// <summary>
		/// Neither session bundle holds sessionModify (0x4). Both are sessionRead and sessionPlay
		/// plus high bits that have no name, so sessionModify has to be granted on its own.
		/// </summary>
		v802_sessionAllRights = 0xF0003,
		sessionAllRights = 0x70003,
		sessionFullControlGeneral = 0x70003,
		sessionFullUserGeneral = 0x3,
		sessionDeleteGeneral = 0x10001,
	}

	/// <summary>
	/// Bitmask enumeration for the available settings rights.
	/// </summary>
	public enum SettingsRights
	{
		/// <summary>
		/// Allows the agent to view general settings of the gateway.
		/// </summary>
		settingsRead = 0x1,
		/// <summary>
		/// Allows the agent to change general settings of the gateway.
		/// </summary>
		settingsWrite = 0x2,
		/// <summary>
		/// Allows the agent to read licenses on the gateway.
		/// </summary>
		settingsReadLicenses = 0x4,
		/// <summary>
		/// Allows the agent to write licenses on the gateway.
		/// </summary>
		settingsWriteLicenses = 0x8,
		/// <summary>
		/// Allows the agent to read poll settings on the gateway.
		/// </summary>
		settingsReadPollSettings = 0x10,
		/// <summary>
		/// Allows the agent to write poll settings on the gateway.
		/// </summary>
		settingsWritePollSettings = 0x20,
		/// <summary>
		/// Allows the agent to read protocol settings on the gateway.
		/// </summary>
		settingsReadProtocols = 0x40,
		/// <summary>
		/// Allows the agent to write protocol settings on the gateway.
		/// </summary>
		settingsWriteProtocols = 0x80,
		/// <summary>
		/// Allows the agent to read audit settings on the gateway.
		/// </summary>
		settingsReadAuditSettings = 0x100,
		/// <summary>
		/// Allows the agent to write audit settings on the gateway.
		/// </summary>
		settingsWriteAuditSettings = 0x200,
		/// <summary>
		/// Allows the agent to read encryption settings on the gateway.
		/// </summary>
		settingsReadEncryption = 0x400,
		/// <summary>
		/// Allows the agent to write encryption settings on the gateway.
		/// </summary>
		settingsWriteEncryption = 0x800,
		/// <summary>
		/// Allows the agent to read recording settings on the gateway.
		/// </summary>
		settingsReadRecordingSettings = 0x1000,
		/// <summary>
		/// Allows the agent to write recording settings on the gateway.
		/// </summary>
		settingsWriteRecordingSettings = 0x2000,
		/// <summary>
		/// Allows the agent to read host grouping rules on the gateway.
		/// </summary>
		settingsReadHostGroupingRules = 0x4000,
		/// <summary>
		/// Allows the agent to write host grouping rules on the gateway.
		/// </summary>
		settingsWriteHostGroupingRules = 0x8000,
		/// <summary>
		/// Allows the agent to read accounts on the gateway.
		/// </summary>
		settingsReadAccounts = 0x100000,
		/// <summary>
		/// Allows the agent to write accounts on the gateway.
		/// </summary>
		settingsWriteAccounts = 0x200000,
		/// <summary>
		/// Allows the agent to read identity configuration on the gateway.
		/// </summary>
		settingsReadIdentities = 0x400000,
		/// <summary>
		/// Allows the agent to write identity configuration on the gateway.
		/// </summary>
		settingsWriteIdentities = 0x800000,
		/// <summary>
		/// Allows the agent to read the UI configuration of the web console.
		/// </summary>
		settingsReadWebConsoleUI = 0x1000000,
		/// <summary>
		/// Allows the agent to write the UI configuration of the web console.
		/// </summary>
		settingsWriteWebConsoleUI = 0x2000000,
		/// <summary>
		/// Allows the agent to read the application configuration of the web console.
		/// </summary>
		settingsReadWebConsoleApps = 0x4000000,
		/// <summary>
		/// Allows the agent to write the application configuration of the web console.
		/// </summary>
		settingsWriteWebConsoleApps = 0x8000000,
		/// <summary>
		/// Allows the agent to read the automatic recording settings on the gateway.
		/// </summary>
		settingsReadAutoRecordingSettings = 0x10000000,
		/// <summary>
		/// Allows the agent to write the automatic recording settings on the gateway.
		/// </summary>
		settingsWriteAutoRecordingSettings = 0x20000000,
		/// <summary>
		/// Allows the agent to access Privileged Identity Management settings.
		/// </summary>
		settingsAccessPIMSettings = 0x40000000,
		/// <summary>
		/// Each settings version bundle carries the unnamed bits 0xE0000. v80 adds the recording
		/// pair and v802 the host-grouping pair, and none of them holds bits from 0x100000 upward.
		/// </summary>
		v50_settingsAllRights = 0xE0FFF,
		v80_settingsAllRights = 0xE3FFF,
		v802_settingsAllRights = 0xEFFFF,
		/// <summary>
		/// 0x7FF6FFFF is settingsModifySettingsGeneral plus 0x20000 and 0x40000. It stays below
		/// 0x80000000, so it fits the int underlying type.
		/// </summary>
		settingsAllRights = 0x7FF6FFFF,
		settingsFullControlGeneral = 0x7FF6FFFF,
		/// <summary>
		/// This covers licenses, accounts and identities, both read and write, plus the unnamed bit
		/// 0x20000.
		/// </summary>
		settingsSubscriptionAdminGeneral = 0xF2000C,
		/// <summary>
		/// This holds every read bit and no write bit, and it excludes settingsAccessPIMSettings.
		/// </summary>
		settingsViewSettingsGeneral = 0x15505555,
		settingsModifySettingsGeneral = 0x7FF0FFFF,
	}
}
