namespace Solvomex.Connectors.Dynamics.CRM2015.Support
{
    /// <summary>
    /// The texts the connector returns and logs. Format items are noted where a text has them.
    /// </summary>
    public class Messages
    {
        public static readonly Messages Instance = new Messages();

        public readonly string RequiredFieldsMissingError = "Required fields missing in authInfo: discoveryServiceAddress, organizationUniqueName, userName, password, authType (and domain for activeDirectory).";
        public readonly string TestConnectionSuccess = "Connection to CRM succeeded.";
        public readonly string CreateSuccess = "Record created successfully.";
        public readonly string UpdateSuccess = "Record updated successfully.";
        public readonly string DeleteSuccess = "Record deleted successfully.";
        public readonly string RetrieveSuccess = "Records retrieved successfully.";
        public readonly string MetadataSuccess = "Metadata retrieved successfully.";
        public readonly string SavedQuerySuccess = "Saved queries retrieved successfully.";
        public readonly string UpsertSuccessWithCreate = "Record not found by its key, so it was created.";
        public readonly string UpsertSuccessWithUpdate = "Record found by its key and updated.";
        /// <summary>{0} is the primary id attribute.</summary>
        public readonly string PrimaryKeyRequiredForUpdateError = "The primary key attribute {0} is required for update.";
        /// <summary>{0} is the primary id attribute.</summary>
        public readonly string PrimaryKeyRequiredForDeleteError = "The primary key attribute {0} is required for delete.";
        /// <summary>{0} is the primary id attribute.</summary>
        public readonly string InvalidIdErrorFormat = "The value of the primary key attribute {0} is not a valid Guid.";
        public readonly string NoAttributesToUpdateFoundError = "The record has no attributes to update besides its key.";
        public readonly string NoUpsertKeyFoundError = "The record has no key attribute to look it up by.";
        /// <summary>Followed by the entity names.</summary>
        public readonly string MetadatasNotFoundError = "Metadata not found for the entities: ";
        /// <summary>{0} is the entity name, {1} the attribute name.</summary>
        public readonly string AttributeNotFoundError = "The entity {0} has no attribute {1}.";
        /// <summary>{0} is the entity name, {1} the attribute name, {2} the value.</summary>
        public readonly string InvalidValueError = "The value '{2}' is not valid for the attribute {1} of the entity {0}.";
        /// <summary>{0} is the organization unique name.</summary>
        public readonly string OrganizationNotFoundError = "The organization {0} was not found by the discovery service.";
        /// <summary>{0} is the attempt.</summary>
        public readonly string RetryCount = "CRM call failed, attempt {0}: ";
        public readonly string NotInitialized = "The metadata engine is not initialized.";
        public readonly string UnknownOperationError = "The requested URI matches no operation.";
    }
}
