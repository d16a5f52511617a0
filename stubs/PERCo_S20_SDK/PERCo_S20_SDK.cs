// Stand-in for the PERCo S-20 server and its COM SDK, a host program that cannot be had here. Its
// staff list is the XML file named by the environment variable PERCO_STAFF_XML:
//
//   <staff>
//     <employee id_internal="101" first_name="Ivan" last_name="Petrov" middle_name="Sergeevich"
//               path_photo="/photos/101.png">
//       <identifiers><identifier identifier="12345"/></identifiers>
//     </employee>
//   </staff>
//
// SetConnect succeeds when that file exists; GetData copies its <staff> element into the request.
using System;
using System.IO;
using System.Xml;
using MSXML2;

namespace PERCo_S20_SDK
{
    public interface CoExchangeMain
    {
        int SetConnect(string host, string port, string login, string password);
        int GetData(DOMDocument request);
        int GetErrorDescription(DOMDocument description);
        void DisConnect();
    }

    public class CoExchangeMainClass : CoExchangeMain
    {
        private const string StaffFileVariable = "PERCO_STAFF_XML";
        private string _staffFile;
        private string _lastError = "";

        /// <summary>
        /// 0 when connected; otherwise non-zero and GetErrorDescription tells why.
        /// </summary>
        public int SetConnect(string host, string port, string login, string password)
        {
            var staffFile = Environment.GetEnvironmentVariable(StaffFileVariable);
            if (string.IsNullOrEmpty(staffFile) || !File.Exists(staffFile))
                return Fail($"PERCo S-20 at {host}:{port} is not reachable: no staff file in {StaffFileVariable}");

            _staffFile = staffFile;
            return 0;
        }

        /// <summary>
        /// Copies the <staff> element of the staff file under the root element of the request.
        /// </summary>
        public int GetData(DOMDocument request)
        {
            if (_staffFile == null)
                return Fail("Not connected");

            var staff = new XmlDocument();
            staff.Load(_staffFile);
            var target = request.getElementsByTagName("documentrequest").get_item(0) ?? request;
            Copy(staff.DocumentElement, target, request);
            return 0;
        }

        public int GetErrorDescription(DOMDocument description)
        {
            var error = description.createElement("error");
            error.setAttribute("error", _lastError);
            description.appendChild(error);
            return 0;
        }

        public void DisConnect() => _staffFile = null;

        private int Fail(string error)
        {
            _lastError = error;
            return 1;
        }

        private static void Copy(XmlElement source, IXMLDOMNode parent, DOMDocument document)
        {
            var element = document.createElement(source.Name);
            foreach (XmlAttribute attribute in source.Attributes)
                element.setAttribute(attribute.Name, attribute.Value);
            parent.appendChild(element);
            foreach (XmlNode child in source.ChildNodes)
            {
                if (child is XmlElement childElement)
                    Copy(childElement, element, document);
            }
        }
    }
}
