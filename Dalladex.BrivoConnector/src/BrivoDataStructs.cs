namespace Dalladex.BrivoConnector
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CookComputing.XmlRpc;

    #endregion

    /// <summary>
    ///     User structure.
    /// </summary>
    public class StructUser
    {
        #region Fields

        /// <summary>
        ///     The _logger.
        /// </summary>
        private readonly AccessConnector.Base.Logger _logger;

        /// <summary>
        ///     The card ids.
        /// </summary>
        public List<BrivoStructId> CardIds;

        /// <summary>
        ///     The custom fields.
        /// </summary>
        public List<StructCustomField> CustomFields;

        /// <summary>
        ///     The group ids.
        /// </summary>
        public List<BrivoStructId> GroupIds;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="StructUser" /> class.
        /// </summary>
        public StructUser()
        {
            // All members start non-null so the builders can read them without checks. The list
            // fields are public and can still be set to null.
            this.BrivoId = new BrivoStructId();
            this.LobbyTrackId = new BrivoStructId();
            this.FirstName = string.Empty;
            this.LastName = string.Empty;
            this.StartDate = string.Empty;
            this.EndDate = string.Empty;
            this.Pin = string.Empty;
            this.CardId = new BrivoStructId();
            this.CardIds = new List<BrivoStructId>();
            this.GroupIds = new List<BrivoStructId>();
            this.CustomFields = new List<StructCustomField>();

            // The logger is taken from the DriverManager singleton when the object is created, so
            // that singleton must exist first.
            this._logger = DriverManager.Instance.GetLogger;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the brivo id.
        /// </summary>
        public BrivoStructId BrivoId { get; set; }

        /// <summary>
        ///     Gets or sets the card id.
        /// </summary>
        public BrivoStructId CardId { get; set; }

        /// <summary>
        ///     Gets or sets the first name.
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        ///     Gets or sets the last name.
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        ///     Gets or sets the lobby track id.
        /// </summary>
        public BrivoStructId LobbyTrackId { get; set; }

        /// <summary>
        ///     Gets or sets the pin.
        /// </summary>
        public string Pin { get; set; }

        /// <summary>
        ///     Gets or sets the start date.
        /// </summary>
        public string StartDate { get; set; }

        /// <summary>
        ///     Gets or sets the end date.
        /// </summary>
        public string EndDate { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     The get user XML rpc structure.
        /// </summary>
        /// <param name="dataToTransfer">
        ///     The data to transfer.
        /// </param>
        /// <param name="customFields">
        ///     The custom fields.
        /// </param>
        /// <param name="brivoId">
        ///     The brivo Id
        /// </param>
        /// <param name="cardId">
        ///     The card Id
        /// </param>
        /// <returns>
        ///     The <see cref="XmlRpcStruct" />.
        /// </returns>
        public XmlRpcStruct GetUserXmlRpcStruct(
            BrivoGroupFieldMappings dataToTransfer, 
            List<BrivoStructId> customFields, 
            string brivoId, 
            string cardId)
        {
            var xmlRpcStructure = new XmlRpcStruct();

            this._logger.RecordMessage(
                "BrivoUserStruct::GetUserXmlRpcStruct: Start ", 
                AccessConnector.Base.LogBase.MessageType.Debug);
            // Any failure, also one in BuildXmlRpcStructure, is logged and thrown on to the caller,
            // so no empty or partial struct is sent.
            try
            {
                this.BrivoId.IdType = Constants.XmlParamBrivoId;
                this.BrivoId.IdValue = brivoId;
                this.LobbyTrackId.IdType = Constants.XmlParamExternalId;
                this.LobbyTrackId.IdValue = dataToTransfer.LobbyTrackRecordId;
                this.FirstName = dataToTransfer.FirstName;
                this.LastName = dataToTransfer.LastName;
                this.StartDate = dataToTransfer.StartDate;
                this.EndDate = dataToTransfer.EndDate;
                this.Pin = dataToTransfer.Pin;

                this.InitializeCustomFields(customFields);

                // The group is read from the shared connection settings on each call, and it
                // replaces any groups read earlier. Exactly one group is ever sent.
                string group = DriverManager.Instance.BrivoConnSettings.BrivoGroup.Id;
                var brivoGroup = new BrivoStructId(Constants.XmlParamBrivoId, group);
                this.GroupIds.Clear();
                this.GroupIds.Add(brivoGroup);

                // CardId is replaced on each call, and an empty cardId leaves card_id out of the
                // struct.
                this.CardId = new BrivoStructId(Constants.XmlParamBrivoId, cardId);

                xmlRpcStructure = this.BuildXmlRpcStructure();
            }
            catch (Exception e)
            {
                this._logger.RecordMessage(
                    "BrivoUserStruct::GetUserXmlRpcStruct ",
                    AccessConnector.Base.LogBase.MessageType.Error);
                this._logger.RecordMessage(e, AccessConnector.Base.LogBase.MessageType.Error);
                throw;
            }

            this._logger.RecordMessage(
                "BrivoUserStruct::GetUserXmlRpcStruct: End ",
                AccessConnector.Base.LogBase.MessageType.Debug);
            return xmlRpcStructure;
        }

        /// <summary>
        ///     The initialize custom fields.
        /// </summary>
        /// <param name="customFields">
        ///     The custom fields.
        /// </param>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        public bool InitializeCustomFields(List<BrivoStructId> customFields)
        {
            this.CustomFields.Clear();
            // A null list throws here. Each entry becomes a custom field with only its Id set.
            for (int index = 0; index < customFields.Count(); index++)
            {
                var brivoCustomField = new StructCustomField { Id = customFields[index] };
                this.CustomFields.Add(brivoCustomField);
            }

            // Returns true on every path that does not throw.
            return true;
        }

        /// <summary>
        ///     The read from xml rpc structure.
        /// </summary>
        /// <param name="responseStruct">
        ///     The response struct.
        /// </param>
        /// <returns>
        ///     The <see cref="bool" />.
        /// </returns>
        public bool ReadFromXmlRpcStructure(XmlRpcStruct responseStruct)
        {
            this._logger.RecordMessage(
                "BrivoUserStruct::ReadFromXmlRpcStructure: Start ", AccessConnector.Base.LogBase.MessageType.Debug);

            bool returnedValue;
            try
            {
                // Each field is overwritten in order. When a key is missing or holds another type,
                // the exception returns false, and fields already assigned keep their new values.
                var tempStruct = (XmlRpcStruct)responseStruct[Constants.XmlParamBrivoId];
                this.BrivoId.ReadFromXmlRpcStructure(tempStruct);

                tempStruct = (XmlRpcStruct)responseStruct[Constants.XmlParamCardId];
                this.CardId.ReadFromXmlRpcStructure(tempStruct);

                this.FirstName = (string)responseStruct[Constants.XmlParamFirstName];
                this.LastName = (string)responseStruct[Constants.XmlParamLastName];
                this.Pin = (string)responseStruct[Constants.XmlParamPin];
                // The service's "enabled" and "expires" values are stored as text in StartDate and
                // EndDate, formatted by ToString in the current culture. A missing key, as the
                // builder leaves out for no date, gives null.
                this.StartDate = responseStruct[Constants.XmlParamEnabledDate]?.ToString();
                this.EndDate = responseStruct[Constants.XmlParamExpiresDate]?.ToString();

                // Each list is cleared before it is read, so a failed read can leave it empty or
                // partly filled.
                this.CardIds.Clear();
                object responseArray = responseStruct[Constants.XmlParamCardIds];
                var responseObjectArray = (object[])responseArray;
                for (int index = 0; index < responseObjectArray.Count(); index++)
                {
                    var brivoId = new BrivoStructId();
                    brivoId.ReadFromXmlRpcStructure((XmlRpcStruct)responseObjectArray[index]);

                    this.CardIds.Add(brivoId);
                }

                this.GroupIds.Clear();
                responseArray = responseStruct[Constants.XmlParamGroupIds];
                responseObjectArray = (object[])responseArray;
                for (int index = 0; index < responseObjectArray.Count(); index++)
                {
                    var brivoId = new BrivoStructId();
                    brivoId.ReadFromXmlRpcStructure((XmlRpcStruct)responseObjectArray[index]);

                    this.GroupIds.Add(brivoId);
                }

                this.CustomFields.Clear();
                responseArray = responseStruct[Constants.XmlParamCustomFields];
                responseObjectArray = (object[])responseArray;
                for (int index = 0; index < responseObjectArray.Count(); index++)
                {
                    var structCustomField = new StructCustomField();
                    structCustomField.ReadFromXmlRpcStructure((XmlRpcStruct)responseObjectArray[index]);

                    this.CustomFields.Add(structCustomField);
                }

                returnedValue = true;
            }
            catch (Exception ex)
            {
                this._logger.RecordMessage(
                    "BrivoUserStruct::ReadFromXmlRpcStructure ", AccessConnector.Base.LogBase.MessageType.Error);
                this._logger.RecordMessage(ex, AccessConnector.Base.LogBase.MessageType.Error);

                returnedValue = false;
            }

            this._logger.RecordMessage(
                "BrivoUserStruct::ReadFromXmlRpcStructure: End ", AccessConnector.Base.LogBase.MessageType.Debug);
            return returnedValue;
        }

        #endregion

        #region Methods

        /// <summary>
        ///     The build XML rpc structure.
        /// </summary>
        /// <returns>
        ///     The <see cref="XmlRpcStruct" />.
        /// </returns>
        private XmlRpcStruct BuildXmlRpcStructure()
        {
            var xmlRpcStructure = new XmlRpcStruct();

            this._logger.RecordMessage(
                "BrivoUserStruct::BuildXmlRpcStructure: Start ", AccessConnector.Base.LogBase.MessageType.Debug);
            try
            {
                // Ids with an empty value are left out rather than sent as empty structs. The same
                // applies to external_id below.
                if (!string.IsNullOrEmpty(this.BrivoId.IdValue))
                {
                    xmlRpcStructure[Constants.XmlParamBrivoId] = this.BrivoId.BuildXmlRpcStructure();
                }

                if (!string.IsNullOrEmpty(this.LobbyTrackId.IdValue))
                {
                    xmlRpcStructure[Constants.XmlParamExternalId] = this.LobbyTrackId.BuildXmlRpcStructure();
                }

                xmlRpcStructure[Constants.XmlParamFirstName] = this.FirstName;
                xmlRpcStructure[Constants.XmlParamLastName] = this.LastName;
                xmlRpcStructure[Constants.XmlParamPin] = this.Pin;
                
                // When StartDate is empty this stays at DateTime.MinValue, so the expiry check
                // below uses the branch that does not compare against it.
                DateTime tmpStartDate = new DateTime();
                if (!string.IsNullOrEmpty(this.StartDate))
                {
                    // A StartDate that DateTime.Parse cannot read throws into the catch below, which
                    // throws it on to the caller.
                    tmpStartDate = DateTime.Parse(this.StartDate);
                    // A start already in the past is moved up to now, so a visitor entered late is
                    // enabled from the moment of sending. For example, a start of yesterday 09:00
                    // is sent as the current time.
                    if (tmpStartDate < DateTime.Now)
                    {
                        tmpStartDate = DateTime.Now;
                    } 

                    // Converting to UTC, formatting with the current culture and parsing again
                    // drops sub-second precision and leaves a DateTime whose Kind is Unspecified.
                    xmlRpcStructure[Constants.XmlParamEnabledDate] = DateTime.Parse(tmpStartDate.ToUniversalTime().ToString());
                }

                DateTime tmpExpireDate;
                if (!string.IsNullOrEmpty(this.EndDate))
                {
                    tmpExpireDate = DateTime.Parse(this.EndDate);
                    // An expiry that is already past is left out entirely, so no "expires" key is
                    // sent for it.
                    if (tmpExpireDate > DateTime.Now)
                    {
                        // The expiry is compared with the start after clamping. For example, a
                        // start of yesterday and an expiry an hour from now gives a start of now,
                        // and the expiry is sent. An expiry before a future start is dropped.
                        if (!string.IsNullOrEmpty(this.StartDate) && tmpExpireDate >= tmpStartDate)
                        {
                            xmlRpcStructure[Constants.XmlParamExpiresDate] = DateTime.Parse(tmpExpireDate.ToUniversalTime().ToString());
                        }
                        else if (string.IsNullOrEmpty(this.StartDate))
                        {
                            xmlRpcStructure[Constants.XmlParamExpiresDate] = DateTime.Parse(tmpExpireDate.ToUniversalTime().ToString());
                        }
                    }
                }

                // card_id is sent only while CardIds is empty. After ReadFromXmlRpcStructure has
                // filled CardIds, the single card is no longer sent.
                if (this.CardIds.Count < 1 && !string.IsNullOrEmpty(this.CardId.IdValue))
                {
                    xmlRpcStructure[Constants.XmlParamCardId] = this.CardId.BuildXmlRpcStructure();
                }
                
                // The group_ids and custom_fields keys appear only when their list has at least
                // one entry.
                if (this.GroupIds != null)
                {
                    int counter = this.GroupIds.Count;
                    if (counter > 0)
                    {
                        var groupIdsArray = new object[counter];
                        for (int index = 0; index < counter; index++)
                        {
                            groupIdsArray[index] = this.GroupIds[index].BuildXmlRpcStructure();
                        }

                        xmlRpcStructure[Constants.XmlParamGroupIds] = groupIdsArray;
                    }
                }

                if (this.CustomFields != null)
                {
                    int counter = this.CustomFields.Count;
                    if (counter > 0)
                    {
                        var customFieldsArray = new object[counter];
                        for (int index = 0; index < counter; index++)
                        {
                            customFieldsArray[index] = this.CustomFields[index].BuildXmlRpcStructure();
                        }

                        xmlRpcStructure[Constants.XmlParamCustomFields] = customFieldsArray;
                    }
                }
            }
            catch (Exception e)
            {
                this._logger.RecordMessage(
                    "BrivoUserStruct::BuildXmlRpcStructure ", AccessConnector.Base.LogBase.MessageType.Error);
                this._logger.RecordMessage(e, AccessConnector.Base.LogBase.MessageType.Error);
                throw;
            }

            this._logger.RecordMessage(
                "BrivoUserStruct::BuildXmlRpcStructure: End ", AccessConnector.Base.LogBase.MessageType.Debug);
            return xmlRpcStructure;
        }

        #endregion
    }

    /// <summary>
    ///     The brivo group field mappings.
    /// </summary>
    public class BrivoGroupFieldMappings
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="BrivoGroupFieldMappings" /> class.
        /// </summary>
        public BrivoGroupFieldMappings()
        {
            this.LobbyTrackRecordId = string.Empty;
            this.CardNumber = string.Empty;
            this.FirstName = string.Empty;
            this.LastName = string.Empty;
            this.StartDate = string.Empty;
            this.EndDate = string.Empty;
            this.Pin = string.Empty;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the lobby track record id.
        /// </summary>
        public string LobbyTrackRecordId { get; set; }

        /// <summary>
        ///     Gets or sets the card number.
        /// </summary>
        public string CardNumber { get; set; }

        /// <summary>
        ///     Gets or sets the first name.
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        ///     Gets or sets the last name.
        /// </summary>
        public string LastName { get; set; }
        
        /// <summary>
        ///     Gets or sets the start date.
        /// </summary>
        public string StartDate { get; set; }

        /// <summary>
        ///     Gets or sets the end date.
        /// </summary>
        public string EndDate { get; set; }

        /// <summary>
        ///     Gets or sets the pin.
        /// </summary>
        public string Pin { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     The assign.
        /// </summary>
        /// <param name="mappings">
        ///     The mappings to copy from.
        /// </param>
        public void Assign(BrivoGroupFieldMappings mappings)
        {
            // Passing null clears every field to empty rather than leaving the previous values.
            if (mappings != null)
            {
                this.LobbyTrackRecordId = mappings.LobbyTrackRecordId;
                this.CardNumber = mappings.CardNumber;
                this.FirstName = mappings.FirstName;
                this.LastName = mappings.LastName;
                this.StartDate = mappings.StartDate;
                this.EndDate = mappings.EndDate;
                this.Pin = mappings.Pin;
            }
            else
            {
                this.LobbyTrackRecordId = string.Empty;
                this.CardNumber = string.Empty;
                this.FirstName = string.Empty;
                this.LastName = string.Empty;
                this.StartDate = string.Empty;
                this.EndDate = string.Empty;
                this.Pin = string.Empty;
            }
        }

        #endregion
    }

    /// <summary>
    ///     The brivo group.
    /// </summary>
    public class BrivoGroup
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="BrivoGroup" /> class.
        /// </summary>
        public BrivoGroup()
        {
            this.Name = string.Empty;
            this.Id = string.Empty;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets the id.
        /// </summary>
        public string Id { get; set; }

        #endregion
    }

    /// <summary>
    ///     The brivo connection settings.
    /// </summary>
    public class BrivoConnectionSettings
    {
        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="BrivoConnectionSettings" /> class.
        /// </summary>
        public BrivoConnectionSettings()
        {
            this.Username = string.Empty;
            this.Password = string.Empty;
            this.AccountId = string.Empty;
            this.BrivoGroup = new BrivoGroup();
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the username.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        ///     Gets or sets the password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        ///     Gets or sets the brivo account id.
        /// </summary>
        public string AccountId { get; set; }

        /// <summary>
        ///     Gets or sets the brivo group.
        /// </summary>
        public BrivoGroup BrivoGroup { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     The assign.
        /// </summary>
        /// <param name="connectionSettings">
        ///     The configuration data to clone from.
        /// </param>
        public void Assign(BrivoConnectionSettings connectionSettings)
        {
            // A null argument throws here.
            this.Username = connectionSettings.Username;
            this.Password = connectionSettings.Password;
            this.AccountId = connectionSettings.AccountId;
            // This copies the reference, not the group, so later changes to the group through
            // either settings object show in both.
            this.BrivoGroup = connectionSettings.BrivoGroup;
        }

        #endregion
    }
}
