/*
 * Fetches calendar entries for a date range from an Exchange Web Services endpoint over SOAP. The
 * public method builds an HTTPS binding with basic credentials and a calendar view, then passes
 * them to the private overload. That overload wraps the view in a FindItem request on the calendar
 * folder, checks the first response message and unwraps the items. The client channel is released
 * afterwards whether the call worked or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        /// <summary>
        /// Returns items from the given account's calendar between from and to, capped at 50
        /// entries; a failed response surfaces as an exception from the inner call.
        /// </summary>
        public static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {

            var endpoint = new Uri("https://webmail.northwind.example/EWS/Exchange.asmx?wsdl");
            var exchangeServiceBinding = new BasicHttpBinding();

            // Transport mode sends the messages over HTTPS, and the Basic credential type puts the
            // username and password set below into the HTTP authorization header.
            exchangeServiceBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            exchangeServiceBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            var address = new EndpointAddress(endpoint);
            Exchange365WS.ExchangeServicePortTypeClient serviceClient = new Exchange365WS.ExchangeServicePortTypeClient(exchangeServiceBinding, address);
            serviceClient.ClientCredentials.UserName.UserName = username;
            serviceClient.ClientCredentials.UserName.Password = password;

            // The Specified flag must be true or the serializer leaves the 50-entry cap out of the
            // request.
            var requestedCalendarView = new Exchange365WS.CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 50,
                MaxEntriesReturnedSpecified = true
            };

            try
            {
                return GetCalendarItems(serviceClient, requestedCalendarView);
            }
            finally
            {
                // The reply is read in full by now; Abort releases the channel on success and on
                // error alike, without the exception Close gives on a faulted channel.
                serviceClient.Abort();
            }
        }




        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient exchangeClient, CalendarViewType requestedCalendarView)
        {
            Exchange365WS.FindItemType request = new Exchange365WS.FindItemType();
            // The folder id object is created bare here and is given the calendar name a few lines
            // down, through a cast on the same array element.
            request.ParentFolderIds = new Exchange365WS.BaseFolderIdType[] { new Exchange365WS.DistinguishedFolderIdType() };
            Exchange365WS.ItemResponseShapeType itemProperties;
            itemProperties = new Exchange365WS.ItemResponseShapeType();
            itemProperties.BaseShape = Exchange365WS.DefaultShapeNamesType.Default;
            request.ItemShape = itemProperties;
            request.Traversal = Exchange365WS.ItemQueryTraversalType.Shallow;
            ((Exchange365WS.DistinguishedFolderIdType)request.ParentFolderIds[0]).Id = Exchange365WS.DistinguishedFolderIdNameType.calendar;
            
            // Add efective CalendarView to the request.

            request.Item = requestedCalendarView;

            // Send the find item request.

            Exchange365WS.FindItemResponse response = exchangeClient.FindItem(new Exchange365WS.FindItemRequest(null, null, null, null, Exchange365WS.DateTimePrecisionType.Seconds, null, request));
            
            // Only the first response message is inspected; a warning or error class raises an
            // exception carrying its response code and message text.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != Exchange365WS.ResponseClassType.Success)
            {
                throw new Exception(string.Format("Erroneus response \"{0}\" :{1}", response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            }

            // With a calendar view in the request the root folder holds a flat item array, so
            // these casts assume a success message of that shape.
            var arrayOfRealItemsType = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

            // When no entries fall in the range the item array is null, and an empty array is
            // returned instead.
            if (arrayOfRealItemsType.Items == null)
            {
                return new CalendarItemType[0];
            }

            // Cast is lazy, so each element is converted to a calendar item only as the caller
            // enumerates.
            return arrayOfRealItemsType.Items.Cast<CalendarItemType>();
        }
    }
}
