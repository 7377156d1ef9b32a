/*
 * Gives a web page hosted in the browser a set of callbacks that store pushpin collections and
 * feed URLs in the user's application data folder. SavePushpins walks a script-supplied array of
 * layers of pushpins through late-bound property reads and writes them as an RSS 2.0 file with
 * geo:lat and geo:long elements. Feed names and URLs are kept as Feed elements in MapperURLs.dat,
 * which AddFeed creates and RemoveFeed edits. GetFeeds, GetCollections and GetCollection read
 * these files back and return JavaScript source text for the page to evaluate.
 * DocHostUIHandlerImpl answers MSHTML host UI queries and hands out the object it was built with
 * through GetExternal.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using MSHTML;

namespace Mapper
{
    /// <summary>
    /// Public methods return JavaScript literal text or a name string; the private helpers at the
    /// end do escaping, number formatting, path stripping and late-bound reads.
    /// </summary>
    public class TheWindowExternalImplementation : TheWindowExternalInterface
    {
        /// <summary>
        /// Must be set before MapCreated or SavePushpins is called, since both dereference it
        /// without a null check.
        /// </summary>
        public BHO Parent;
        public TheWindowExternalImplementation()
        {
        }

        public void MapCreated() {
            Parent.EnableButton();
        }

        public void SavePushpins(object PushPinCollection) {
            XmlDocument xmlDoc = new XmlDocument();

            //Create root element of RSS feed
            XmlElement rss = xmlDoc.CreateElement("rss");
            rss.SetAttribute("version", "2.0");
            rss.SetAttribute("xmlns:geo", "http://www.w3.org/2003/01/geo/wgs84_pos#");

            //Create channel element
            XmlElement channel = xmlDoc.CreateElement("channel");
            // Reads the title of the page currently shown in the parent's browser so the input box
            // can offer it as the default collection name.
            String DefaultTitle = ((MSHTML.IHTMLDocument2)((SHDocVw.IWebBrowser2)Parent.webBrowser).Document).title;

            //Ask for feed name
            String Title = Microsoft.VisualBasic.Interaction.InputBox("Please enter a name for the PushPin collection:", "Save my collection", DefaultTitle, -1, -1);
            //Cancel returns an empty name: save nothing
            if (Title.Length == 0)
                return;
            //Create feed title
            XmlElement titleele = xmlDoc.CreateElement("title");
            titleele.InnerText = Title;
            channel.AppendChild(titleele);
            //Loop through pushpins
            Object[] PushPinLayers = GetObjectArrayFromCOMObjectArray(PushPinCollection);
            // The argument is an array of layers, each an array of pushpins; every pushpin from
            // every layer goes into the one channel, so the layer grouping is not kept in the
            // file.
            for (int j = 0; j < PushPinLayers.Length; j++) {
                Object[] PushPins = GetObjectArrayFromCOMObjectArray(PushPinLayers[j]);
                for (int i = 0; i < PushPins.Length; i++) {
                    //Create item for this PushPin
                    XmlElement item = xmlDoc.CreateElement("item");

                    //create the title tag of this item
                    XmlElement title = xmlDoc.CreateElement("title");
                    title.InnerText = (string)GetPropertyValue(PushPins[i], "title");
            
                    //Create latitude element
                    XmlElement lat = xmlDoc.CreateElement("geo:lat", "http://www.w3.org/2003/01/geo/wgs84_pos#");
                    // ToString uses the current culture, which may write a comma as the decimal
                    // mark; replacing it with a dot lets GetCollection parse the value with the
                    // invariant culture.
                    lat.InnerText = GetPropertyValue(PushPins[i], "lat").ToString().Replace(',', '.');

                    //Create longitude element
                    XmlElement lng = xmlDoc.CreateElement("geo:long", "http://www.w3.org/2003/01/geo/wgs84_pos#");
                    lng.InnerText = GetPropertyValue(PushPins[i], "long").ToString().Replace(',', '.');

                    //Create description element
                    XmlElement descr = xmlDoc.CreateElement("description");
                    descr.InnerText = (string)GetPropertyValue(PushPins[i], "description");
                    //Add stuff to item
                    item.AppendChild(title);
                    item.AppendChild(lat);
                    item.AppendChild(lng);
                    item.AppendChild(descr);

                    //Add item to RSS
                    channel.AppendChild(item);
                }
            }

            rss.AppendChild(channel);
            xmlDoc.AppendChild(rss);

            // Percent-encodes characters such as spaces and slashes so the title forms one file
            // name inside the folder, e.g. "My pins" becomes "My%20pins".
            Title = Uri.EscapeDataString(Title);
            String Path = Application.UserAppDataPath + "\\";
            String Extension = ".xml";
            String FileName = Path + Title + Extension;

            //Add numbers to the end of title to make filename unique
            if (File.Exists(Path + Title + Extension)) {

                int i = 1;
                // The post-increment leaves i one past the first free number: if "T.xml" and "T
                // (1).xml" exist, the loop tests (1), then (2), ends with i = 3, and the file is
                // saved as "T (2).xml".
                while (File.Exists(Path + Title + " (" + (i++) + ")" + Extension)) { }

                FileName = Path + Title + " (" + (i - 1) + ")" + Extension;
           }

           //Save RSS   
            xmlDoc.Save(FileName);

        }

        /// <summary>
        /// Removes only the first Feed whose URL text matches exactly; any failure, including a
        /// missing file or no match, is swallowed and the file is left unchanged.
        /// </summary>
        public void RemoveFeed(String url) {
            XmlDocument cfile = new XmlDocument();
            // Without a resolver, loading does not fetch external resources such as DTDs
            // referenced by the file.
            cfile.XmlResolver = null;

            //Delete element
            try {
                cfile.Load(Application.UserAppDataPath + "\\MapperURLs.dat");
                XmlNode node = null;
                foreach (XmlNode feed in cfile.SelectNodes("/Feeds/Feed")) {
                    XmlNode urlNode = feed.SelectSingleNode("URL");
                    if (urlNode != null && urlNode.InnerText == url) {
                        node = feed;
                        break;
                    }
                }
                node.ParentNode.RemoveChild(node);
                cfile.Save(Application.UserAppDataPath + "\\MapperURLs.dat");
            }
            catch (Exception) { }

        }

        /// <summary>
        /// Only the last path segment is kept, so the deletion targets a file directly in the
        /// application data folder; errors such as a missing file are ignored.
        /// </summary>
        public void RemoveCollection(String FileName) {
            FileName = StripPath(FileName);
            try {
                File.Delete(Application.UserAppDataPath + "\\" + FileName);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Returns the name entered, or the empty string on cancel; duplicate URLs are not checked,
        /// so the same URL can be stored more than once.
        /// </summary>
        public String AddFeed(String url) {
            //Ask user to name feed
            String name = Microsoft.VisualBasic.Interaction.InputBox("Please enter a name for this Feed:", "Save this feed", "My feed", -1, -1);
            //Cancel returns an empty name: save nothing
            if (name.Length == 0)
                return name;

            XmlDocument cfile = new XmlDocument();
            cfile.XmlResolver = null;

            //Load URL file or create it if it does not exist
            try {
                cfile.Load(Application.UserAppDataPath + "\\MapperURLs.dat");
            }
            catch (FileNotFoundException) {
                // Only a missing file starts a fresh Feeds root; other load errors propagate to
                // the caller.
                cfile.AppendChild(cfile.CreateElement("Feeds"));
            }


            //Create feed element
            XmlElement feed = cfile.CreateElement("Feed");

            //Create elements for the feed element
            XmlElement namenode = cfile.CreateElement("Name");
            XmlElement urlnode = cfile.CreateElement("URL");

            //Set values
            namenode.InnerText = name;
            urlnode.InnerText = url;

            //Add elements to each other
            feed.AppendChild(namenode);
            feed.AppendChild(urlnode);

            //Add the new <Feed></Feed> element to the config file
            cfile.SelectSingleNode("Feeds").AppendChild(feed);

            //Save the file
            cfile.Save(Application.UserAppDataPath + "\\MapperURLs.dat");

            return name;
        }


        /// <summary>
        /// Returns a JavaScript array literal of objects with name and url, e.g. "[\n{\nname:
        /// 'A',url: 'B'}\n\n];", or the empty string if the file cannot be loaded or a Feed lacks a
        /// Name or URL child.
        /// </summary>
        public String GetFeeds() {
            String toreturn = "[\n";


            try {
                //Load feed file
                XmlDocument cfile = new XmlDocument();
                cfile.XmlResolver = null;
                cfile.Load(Application.UserAppDataPath + "\\MapperURLs.dat");

                            //For every saved feed
                bool first = true;
                foreach (XmlElement node in cfile.SelectNodes("/Feeds/Feed")) {
                    //create object
                    if (!first)
                        toreturn += ",\n";
                    first = false;
                    toreturn += "{\n";

                    //add name and url
                    toreturn += "name: '"+Escape(node.SelectSingleNode("Name").InnerText)+"',";
                    toreturn += "url: '"+Escape(node.SelectSingleNode("URL").InnerText)+"'";
                    toreturn += "}\n";
                }

                // With a file holding no Feed elements the result is "[\n\n];", an empty array,
                // which differs from the empty-string result for a missing file.
                toreturn += "\n];";


            }
            catch (Exception) {
                //Feedfile didnt exist
                return "";
            }

            return toreturn;

        }

        public String GetCollections() {

            // Every .xml file in the folder is treated as a collection, including files not
            // written by SavePushpins; those without a readable channel title are skipped below.
            String[] CollectionFiles = Directory.GetFiles(Application.UserAppDataPath, "*.xml");
            String toreturn = "[\n";

            bool first = true;
            for (int i = 0; i < CollectionFiles.Length; i++) {
                XmlDocument collection = new XmlDocument();
                collection.XmlResolver = null;

                //Get title
                String Title;
                try {
                    collection.Load(CollectionFiles[i]);
                    // Item(0) is null when there is no title, and reading InnerText then throws
                    // into the catch, so the file is skipped.
                    Title = collection.SelectNodes("/rss/channel/title").Item(0).InnerText;
                    if (Title.Length == 0) {
                        Title = StripPath(CollectionFiles[i]);
                    }
                }
                catch (Exception) {
                    //Collection could not be read or didnt have title, skip this item
                    continue;
                }

                if (!first)
                    toreturn += ",\n";
                first = false;
                toreturn += "{\n";

                toreturn += "name:'" + Escape(Title) + "',";
                // The count includes every item, even ones GetCollection would drop for missing
                // children.
                toreturn += "pushpins:" + collection.SelectNodes("/rss/channel/item").Count+",";
                toreturn += "filename:'" + Escape(StripPath(CollectionFiles[i])) + "'";


                toreturn += "}\n";

            }

            toreturn += "\n];";
            return toreturn;

        }

        /// <summary>
        /// Builds a "new Array(...);" expression of objects with long, lat, title and description;
        /// load or number-parse errors propagate to the caller.
        /// </summary>
        public String GetCollection(String FileName) {
            FileName = StripPath(FileName);
            XmlDocument cfile = new XmlDocument();
            cfile.XmlResolver = null;
            cfile.Load(Application.UserAppDataPath + "\\" + FileName);

            String Result = "new Array(";

            bool first = true;
            XmlNodeList items = cfile.SelectNodes("/rss/channel/item");

            // The prefix must be bound to the same namespace URI SavePushpins used, or the
            // geo:long and geo:lat queries find nothing.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(cfile.NameTable);
            nsmgr.AddNamespace("geo", "http://www.w3.org/2003/01/geo/wgs84_pos#");
 
            // An item is emitted only if it has all four children; any item missing one is skipped
            // without error.
            for (int i = 0; i < items.Count; i++) {
                XmlNode longitude = items.Item(i).SelectSingleNode("geo:long", nsmgr);
                if (longitude != null) {
                    XmlNode latitude = items.Item(i).SelectSingleNode("geo:lat", nsmgr);
                    if (latitude != null) {
                        XmlNode title = items.Item(i).SelectSingleNode("title");
                        if (title != null) {
                            XmlNode description = items.Item(i).SelectSingleNode("description");
                            if (description != null) {
                                if (!first)
                                    Result += ",";
                                first = false;
                                Result += "{\n";
                                Result += "long: " + ToNumber(longitude.InnerText) + ",\n";
                                Result += "lat: " + ToNumber(latitude.InnerText) + ",\n";
                                Result += "title: '" + Escape(title.InnerText) + "',\n";
                                Result += "description: '" + Escape(description.InnerText) + "'\n";
                                Result += "}\n";
                            }
                        }
                    }
                }

            }
            // With no usable items the result is "new Array();", an empty array.
            Result += ");";
            return Result;
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes and newlines are not
        /// doubled again, e.g. it's becomes it\'s; carriage returns are dropped, keeping the value
        /// inside a single-quoted JavaScript string.
        /// </summary>
        private String Escape(String input) {
            return input.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "");
        }

        /// <summary>
        /// Parses with the invariant culture and writes back in round-trip form, so the output is
        /// always a dot-decimal numeric literal, e.g. "52.50" becomes 52.5; non-numeric text throws
        /// FormatException.
        /// </summary>
        private String ToNumber(String input) {
            return Double.Parse(input, System.Globalization.CultureInfo.InvariantCulture).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        private String StripPath(String Path) {
            // Takes whichever separator comes last, so "C:\a/b.xml" gives "b.xml"; with no
            // separator the index is -1 and the whole string is returned.
            return Path.Substring(Math.Max(Path.LastIndexOf("\\"), Path.LastIndexOf("/")) + 1);
        }

        /// <summary>
        /// Reads an array-like object by its length property and then the properties named "0", "1"
        /// and onward; missing elements come back as null.
        /// </summary>
        private Object[] GetObjectArrayFromCOMObjectArray(object comObject) {
            int length = Convert.ToInt32(GetPropertyValue(comObject, "length"));
            Object[] arr = new Object[length];
            for (Int32 j = 0; j < length; j++) {
                arr[j] = GetPropertyValue(comObject, j.ToString());

            }
            return arr;
        }

        /// <summary>
        /// Uses a late-bound property get, which goes through IDispatch for COM objects; a
        /// COMException, such as an unknown property, yields null instead of throwing.
        /// </summary>
        private object GetPropertyValue(object dispObject, string property) {
            object rslt = null;
            try {
                Type type = dispObject.GetType();
                rslt = type.InvokeMember(property,
                System.Reflection.BindingFlags.GetProperty,
                null, dispObject, null);
            }
            catch (System.Runtime.InteropServices.COMException) {}
            return rslt;
        }
    }

    /// <summary>
    /// Host UI handler for the embedded MSHTML document; most members do nothing or return null so
    /// default behaviour applies.
    /// </summary>
    public class DocHostUIHandlerImpl : MsHtmHstInterop.IDocHostUIHandler
    {
        /// <summary>
        /// The object returned to the document by GetExternal; it is stored as given and never
        /// replaced.
        /// </summary>
        object m_external;

        public DocHostUIHandlerImpl(object aExternal)
        {
            m_external = aExternal;
        }

        #region IDocHostUIHandler Members
        public void EnableModeless(int fEnable)
        {

        }

        public void GetOptionKeyPath(out string pchKey, uint dw)
        {
            pchKey = null;
        }

        /// <summary>
        /// Throwing a COMException with HRESULT 1 (S_FALSE) reports that the host did not handle
        /// the call, so MSHTML uses its default handling; ShowContextMenu and TranslateUrl do the
        /// same.
        /// </summary>
        public void TranslateAccelerator(ref MsHtmHstInterop.tagMSG lpmsg, ref Guid pguidCmdGroup, uint nCmdID)
        {
            throw new COMException("", 1);
        }

        public void FilterDataObject(MsHtmHstInterop.IDataObject pDO, out MsHtmHstInterop.IDataObject ppDORet)
        {
            ppDORet = null;
        }

        public void OnFrameWindowActivate(int fActivate)
        {

        }

        public void UpdateUI()
        {

        }

        public void ShowContextMenu(uint dwID, ref MsHtmHstInterop.tagPOINT ppt, object pcmdtReserved, object pdispReserved)
        {
            throw new COMException("", 1);
        }

        public void TranslateUrl(uint dwTranslate, ref ushort pchURLIn, IntPtr ppchURLOut)
        {
            throw new COMException("", 1);
        }

        public void ShowUI(uint dwID, MsHtmHstInterop.IOleInPlaceActiveObject pActiveObject, MsHtmHstInterop.IOleCommandTarget pCommandTarget, MsHtmHstInterop.IOleInPlaceFrame pFrame, MsHtmHstInterop.IOleInPlaceUIWindow pDoc)
        {

        }

        /// <summary>
        /// Gives the document the object passed to the constructor, which page script reaches as
        /// window.external.
        /// </summary>
        public void GetExternal(out object ppDispatch)
        {
            ppDispatch = m_external;
        }

        public void ResizeBorder(ref MsHtmHstInterop.tagRECT prcBorder, MsHtmHstInterop.IOleInPlaceUIWindow pUIWindow, int fRameWindow)
        {

        }

        public void GetDropTarget(MsHtmHstInterop.IDropTarget pDropTarget, out MsHtmHstInterop.IDropTarget ppDropTarget)
        {
            ppDropTarget = null;
        }

        public void GetHostInfo(ref MsHtmHstInterop._DOCHOSTUIINFO pInfo)
        {

        }

        public void HideUI()
        {

        }
        public void OnDocWindowActivate(int fActivate)
        {
        }
        #endregion
    }
}
