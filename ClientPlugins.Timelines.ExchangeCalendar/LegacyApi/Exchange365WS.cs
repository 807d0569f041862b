/*
 * SOAP contracts for the one Exchange Web Services call FindItem, in the form XmlSerializer reads
 * and writes. A FindItemRequest carries six SOAP headers and a FindItemType body, which names the
 * item shape, a CalendarView time window and the folders to search. The reply unwraps in this
 * order: FindItemResponse, then ResponseMessages, then each FindItemResponseMessage, its
 * RootFolder, the Items array and finally CalendarItemType entries. XmlInclude and XmlElement
 * attributes map each base-typed member onto a single concrete element name, so only those
 * subtypes can be written or read.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The Exchange Web Services client (service reference) that ExchangeCalendarService uses: the
// FindItem operation and the types between it and CalendarItemType, as XmlSerializer contracts in
// the EWS types and messages namespaces.
namespace Exchange365WS
{
    /// <summary>
    /// Namespace URIs for the attributes below: item data goes in the types namespace, and request
    /// and response wrappers go in the messages namespace.
    /// </summary>
    internal static class Ews
    {
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    }

    /// <summary>
    /// ConfigurationName is the contract name that an endpoint in WCF configuration would refer to.
    /// The client below instead takes its binding and address directly.
    /// </summary>
    [ServiceContract(Namespace = Ews.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// The SOAPAction header is the messages namespace plus "/FindItem", and ReplyAction "*"
        /// accepts a reply with any action. XmlSerializerFormat makes WCF honour the Xml*
        /// attributes in this file, and SupportFaults sends SOAP faults through the same
        /// serializer.
        /// </summary>
        [OperationContract(Action = Ews.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [ServiceKnownType(typeof(CalendarItemType))]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// ClientBase builds the channel from the binding and endpoint passed in. FindItem only
    /// forwards to that channel, so transport errors and SOAP faults surface from this call.
    /// </summary>
    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// This class and the other empty header classes give their header an element name and a type
    /// but no content.
    /// </summary>
    [XmlType(Namespace = Ews.Types)]
    public class ExchangeImpersonationType
    {
    }

    [XmlType(Namespace = Ews.Types)]
    public class SerializedSecurityContextType
    {
    }

    /// <summary>
    /// XmlText writes Value as the element's text content, so a value of "en-US" is sent as the
    /// text of the MailboxCulture element.
    /// </summary>
    [XmlType(Namespace = Ews.Types)]
    public class MailboxCultureType
    {
        [XmlText]
        public string Value { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class RequestServerVersion
    {
    }

    [XmlType(Namespace = Ews.Types)]
    public class TimeZoneContextType
    {
    }

    /// <summary>
    /// This header is a value type, so unlike the class headers it cannot be null. A request built
    /// with the parameterless constructor therefore carries Seconds, the first member.
    /// </summary>
    [XmlType(Namespace = Ews.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds,
    }

    /// <summary>
    /// Unwrapped message: the fields marked MessageHeader go into the SOAP header, and the FindItem
    /// field becomes the body's element.
    /// </summary>
    [MessageContract(WrapperName = "FindItem", WrapperNamespace = Ews.Messages, IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Ews.Types)]
        public ExchangeImpersonationType ExchangeImpersonation;

        [MessageHeader(Namespace = Ews.Types)]
        public SerializedSecurityContextType SerializedSecurityContext;

        [MessageHeader(Namespace = Ews.Types)]
        public MailboxCultureType MailboxCulture;

        [MessageHeader(Namespace = Ews.Types)]
        public RequestServerVersion RequestServerVersion;

        [MessageHeader(Namespace = Ews.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageHeader(Namespace = Ews.Types)]
        public TimeZoneContextType TimeZoneContext;

        [MessageBodyMember(Namespace = Ews.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, SerializedSecurityContextType serializedSecurityContext, MailboxCultureType mailboxCulture,
            RequestServerVersion requestServerVersion, DateTimePrecisionType dateTimePrecision, TimeZoneContextType timeZoneContext, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            SerializedSecurityContext = serializedSecurityContext;
            MailboxCulture = mailboxCulture;
            RequestServerVersion = requestServerVersion;
            DateTimePrecision = dateTimePrecision;
            TimeZoneContext = timeZoneContext;
            FindItem = findItem;
        }
    }

    /// <summary>
    /// The field is named FindItemResponse1 because C# does not allow a member to share its
    /// enclosing type's name. Name maps it back to the FindItemResponse element.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Ews.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    /// <summary>
    /// Order fixes the child elements as ItemShape, then CalendarView, then ParentFolderIds.
    /// Traversal is written as an attribute, and since it is an enum without a Specified flag it is
    /// always sent, Shallow by default.
    /// </summary>
    [XmlType(Namespace = Ews.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0)]
        public ItemResponseShapeType ItemShape { get; set; }

        /// <summary>
        /// The property is typed as the abstract base but is mapped only to a CalendarView element,
        /// so only a CalendarViewType instance can be serialized here.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)]
        public BasePagingType Item { get; set; }

        /// <summary>
        /// Written as a ParentFolderIds element with DistinguishedFolderId children in the types
        /// namespace. Because IsNullable is false, null entries are left out instead of being
        /// written as nil.
        /// </summary>
        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ews.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties,
    }

    [XmlType(Namespace = Ews.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated,
    }

    [XmlInclude(typeof(CalendarViewType))]
    [XmlType(Namespace = Ews.Types)]
    public abstract class BasePagingType
    {
        /// <summary>
        /// XmlSerializer writes this attribute only when MaxEntriesReturnedSpecified is true,
        /// pairing them by the "Specified" suffix. If the flag stays false, no limit attribute is
        /// sent.
        /// </summary>
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarViewType : BasePagingType
    {
        /// <summary>
        /// Written as xs:dateTime attributes whose form follows DateTime.Kind: a Utc value ends in
        /// "Z", a Local value carries its offset, and an Unspecified value has no zone.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = Ews.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = Ews.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        /// <summary>
        /// Enum members are written under their own names, so the lower-case member calendar is
        /// sent as "calendar".
        /// </summary>
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar,
        contacts,
        inbox,
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = Ews.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage children are read into this array.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = Ews.Messages)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        /// <summary>
        /// A Warning or Error class arrives inside a normal reply, so it does not raise an
        /// exception from FindItem. MessageText and ResponseCode hold the details.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error,
    }

    [XmlType(Namespace = Ews.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only an Items element is mapped, and it is read as ArrayOfRealItemsType. Item must be
        /// cast to that type to reach the items.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem children are read, each into a CalendarItemType.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = Ews.Types)]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Categories are read from and written as String child elements inside a Categories
        /// element.
        /// </summary>
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string ChangeKey { get; set; }
    }

    [XmlType(Namespace = Ews.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
