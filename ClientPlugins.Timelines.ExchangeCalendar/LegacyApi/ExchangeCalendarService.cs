using Exchange365WS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    /// Reads calendar items over Exchange Web Services using SOAP, with basic user-name and
    /// password credentials.
    /// </summary>
    public class ExchangeCalendarService
    {
        public static Uri ServiceAddress { get; set; } = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");

        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            BasicHttpBinding binding = new BasicHttpBinding();
            // Transport security means HTTPS carries the credentials; basic credentials are only
            // sent over it.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;

            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            EndpointAddress endpoint = new EndpointAddress(ServiceAddress);
            ExchangeServicePortTypeClient svc = new ExchangeServicePortTypeClient(binding, endpoint);
            svc.ClientCredentials.UserName.UserName = username;
            svc.ClientCredentials.UserName.Password = password;

            CalendarViewType view = new CalendarViewType();
            view.StartDate = from;
            view.EndDate = to;
            // Entries beyond 1000 in the range are not returned, and no paging follows.
            view.MaxEntriesReturned = 1000;
            view.MaxEntriesReturnedSpecified = true;

            return GetCalendarItems(svc, view);
        }

        private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient service, CalendarViewType calendarView)
        {


            FindItemType findItemRequest = new FindItemType();

            // Only the signed-in user's default calendar folder is searched, and Shallow traversal
            // leaves out subfolders.
            findItemRequest.ParentFolderIds = new BaseFolderIdType[] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType)findItemRequest.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

            findItemRequest.Item = calendarView;

            ItemResponseShapeType itemResponseShapeType = new ItemResponseShapeType();
            itemResponseShapeType.BaseShape = DefaultShapeNamesType.Default;

            findItemRequest.ItemShape = itemResponseShapeType;
            findItemRequest.Traversal = ItemQueryTraversalType.Shallow;

            var findItemResponse = service.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItemRequest));

            // Only the first response message is checked, since a single folder was requested; any
            // non-success class, warnings included, throws.
            if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(String.Format("Unable to find items: {0} {1}", findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                                                            findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            }

           
            var responseMessage = (FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0];

            var items = (ArrayOfRealItemsType)responseMessage.RootFolder.Item;

            
            // An empty range leaves Items null, so an empty array is returned in its place.
            if (items.Items == null)
            {
                return new Exchange365WS.CalendarItemType[0];
            }

            // Cast is deferred, so a non-calendar item fails only when the result is enumerated.
            return items.Items.Cast<CalendarItemType>();

        }


    }
}
