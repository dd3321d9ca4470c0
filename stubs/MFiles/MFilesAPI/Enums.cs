// Stand-in for M-Files' MFilesAPI (not the real product): the enums the project and the VAF stand-in use.
// Built-in ids keep M-Files' numbers where the code names them.
namespace MFilesAPI
{
    public enum MFDataType
    {
        /// <summary>
        /// Only some of M-Files' data types are declared here; the real MFDataType also has others,
        /// such as MFDatatypeInteger64 and MFDatatypeACL.
        /// </summary>
        MFDatatypeUninitialized = 0, MFDatatypeText = 1, MFDatatypeInteger = 2, MFDatatypeFloating = 3, MFDatatypeDate = 5,
        MFDatatypeTime = 6, MFDatatypeTimestamp = 7, MFDatatypeBoolean = 8, MFDatatypeLookup = 9, MFDatatypeMultiSelectLookup = 10,
        MFDatatypeMultiLineText = 13
    }

    public enum MFConditionType
    {
        /// <summary>
        /// Only five condition types are declared here; the real MFConditionType also has
        /// less-than, greater-than and does-not-contain conditions, among others.
        /// </summary>
        MFConditionTypeEqual = 1, MFConditionTypeNotEqual = 2, MFConditionTypeGreaterThanOrEqual = 5, MFConditionTypeContains = 7,
        MFConditionTypeMatchesWildcardPattern = 11
    }

    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefNameOrTitle = 0, MFBuiltInPropertyDefCreated = 20, MFBuiltInPropertyDefLastModified = 21,
        MFBuiltInPropertyDefSingleFile = 22, MFBuiltInPropertyDefLastModifiedBy = 23, MFBuiltInPropertyDefCreatedBy = 25,
        MFBuiltInPropertyDefWorkflow = 38, MFBuiltInPropertyDefState = 39, MFBuiltInPropertyDefWorkflowState = 39,
        MFBuiltInPropertyDefStateTransition = 99, MFBuiltInPropertyDefClass = 100
    }

    public enum MFBuiltInObjectType { MFBuiltInObjectTypeDocument = 0, MFBuiltInObjectTypeAssignment = 10 }

    public enum MFStatusType { MFStatusTypeObjectTypeID = 1, MFStatusTypeObjectID = 2, MFStatusTypeDeleted = 3, MFStatusTypeDisplayID = 4 }

    public enum MFParentChildBehavior { MFParentChildBehaviorNone = 0 }

    public enum MFFileValueType { MFFileValueTypeFileName = 1 }

    public enum MFSearchFlags { MFSearchFlagNone = 0, MFSearchFlagDisableRelevancyRanking = 0x20 }

    public enum MFAutomaticValueType { MFAutomaticValueTypeNone = 0 }

    public enum MFNamedValueType { MFConfigurationValue = 1, MFAdminConfiguration = 3, MFVaultApplicationDefined = 5 }

    public enum MFApplicationLicenseStatus
    {
        MFApplicationLicenseStatusNotInstalled = 0, MFApplicationLicenseStatusValid = 1, MFApplicationLicenseStatusTrial = 2,
        MFApplicationLicenseStatusGracePeriod = 3, MFApplicationLicenseStatusInvalid = 4
    }

    public enum MFExtensionAuthenticationSpecialUserType { MFExtensionAuthenticationSpecialUserCommon = 1 }

    public enum MFEventHandlerType { MFEventHandlerBeforeCheckInChanges = 4 }

    public enum MFTaskQueueProcessingBehavior { MFProcessingBehaviorSequential = 1, MFProcessingBehaviorConcurrent = 2 }

    public enum MFTaskState
    {
        MFTaskStateWaiting = 1, MFTaskStateInProgress = 2, MFTaskStateCompleted = 3, MFTaskStateFailed = 4, MFTaskStateCanceled = 5
    }

    public enum MFVaultAccess { MFVaultAccessNone = 0 }

    public enum MFAuthType { MFAuthTypeLoggedOnWindowsUser = 1 }
}
