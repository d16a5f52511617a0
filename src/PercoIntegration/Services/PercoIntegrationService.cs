/*
 * Copies staff records from the system behind _perco into the analytics person list and saves
 * integration settings. SynchronizeStaff connects, fills an XML request document through GetData,
 * and hands it to StaffUpdate. StaffUpdate takes the analytics persons tagged "perco", re-adds
 * every valid employee and deletes tagged persons no longer listed. Each added person gets an
 * eight-byte ClassSource holding id_internal and a key card number, and matching uses its first
 * four bytes. Connect replaces the shared _perco on every call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MSXML2;
using TelreRex.Analytics.SDK;
using PercoIntegration.Configuration;
using PercoIntegration.Types;
using PERCo_S20_SDK;
using ClassSource = TelreRex.Analytics.SDK.ClassSource;

namespace PercoIntegration.Services
{
    public class PercoIntegrationService : IPercoIntegrationService
    {
        /// <summary>
        /// GetClassSource writes this tag and IsPercoFace checks it; persons from any other source
        /// are never matched or deleted here.
        /// </summary>
        private const string ClassSourceName = "perco";

        private readonly CancellationToken _cancellationToken;
        private ILogger<AnalyticsHttpService> Logger { get; }
        private IAnalyticsHttpService AnalyticsHttpService { get; }
        private IConfigurationManager ConfigurationManager { get; }
        /// <summary>
        /// This is read through the configuration manager on every use, so a Connect after
        /// SetConfig sees the saved values. If no section is saved it is null and Connect returns
        /// false.
        /// </summary>
        private PercoIntegration.Configuration.PercoIntegration PercoConfIntegration => ConfigurationManager.CurrentConfiguration.PercoIntegration;

        private CoExchangeMain _perco = new CoExchangeMainClass();
        private readonly CancellationTokenSource _cts = new();

        public PercoIntegrationService(IAnalyticsHttpService analyticsHttpService, ILogger<AnalyticsHttpService> logger, IConfigurationManager configurationManager)
        {
            AnalyticsHttpService = analyticsHttpService ?? throw new ArgumentNullException(nameof(analyticsHttpService));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            ConfigurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
            _cancellationToken = _cts.Token;
        }

        public void Disconnect()
        {
            try
            {
                _perco.DisConnect();
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown; SynchronizeStaff's catch turns it into false.
                Logger.LogError(ex.Message);
                throw;
            }
        }

        public bool Connect()
        {
            try
            {
                // Every connection gets a new SDK object, and SetConnect returning anything but 0
                // counts as failure.
                _perco = new CoExchangeMainClass();
                if (_perco.SetConnect(PercoConfIntegration.Host, PercoConfIntegration.Port, PercoConfIntegration.Username, PercoConfIntegration.Password) != 0)
                {
                    Logger.LogError("Connection error");
                    return false;
                }

                Logger.LogInformation("Successfully connected");
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                return false;
            }
        }

        public bool SetConfig(PercoIntegrationSettings settings)
        {
            // Starting from a copy lets TryUpdate's same-instance check pass and keeps fields not
            // set here, such as Name and WebApiPort.
            var newConfig = ConfigurationManager.GetCurrentConfigClone();

            newConfig.AnalyticServer = new PercoIntegration.Configuration.AnalyticServerSettings(settings.AnalyticServer.Host, settings.AnalyticServer.Port, settings.AnalyticServer.Login, settings.AnalyticServer.Password);
            newConfig.PercoIntegration = new PercoIntegration.Configuration.PercoIntegration(settings.PercoIntegration.Host, settings.PercoIntegration.Port, settings.PercoIntegration.Username, settings.PercoIntegration.Password);
            // The whole channel list is replaced; a null section in settings throws here, before
            // anything is saved.
            newConfig.ChannelBinder = settings.ChannelBinder.Select(x => new PercoIntegration.Configuration.ChannelBinder
            {
                ChannelIndex = x.ChannelIndex, ReaderName = x.ReaderName
            }).ToList();

            var configUpdated = ConfigurationManager.TryUpdate(newConfig);
            if (configUpdated)
            {
                // Only after a successful save does the analytics HTTP service set up its server
                // parameters again.
                AnalyticsHttpService.SetupServerParameters();
            }

            return configUpdated;
        }

        public async Task<bool> SynchronizeStaff()
        {
            try
            {
                // The bool from Connect is not checked; GetData's result alone decides between
                // loading staff and logging the SDK error.
                Connect();

                var xmlDom = GetStaffRequest();
                var synchronized = false;
                // A result of 0 is taken as success, and StaffUpdate reads the answer from the
                // same document object that carried the request.
                if (_perco.GetData(xmlDom) == 0)
                {
                    synchronized = await StaffUpdate(xmlDom).ConfigureAwait(false);
                }
                else
                {
                    HandleError();
                }

                Disconnect();

                return synchronized;
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                return false;
            }
        }

        private async Task<bool> StaffUpdate(DOMDocument xmlDom)
        {
            var documentNodes = xmlDom.getElementsByTagName("staff");
            // Only the first staff element is read; if the answer has none, nextNode gives null
            // and the sync fails in SynchronizeStaff's catch.
            var nodeRoot = documentNodes.nextNode();

            Logger.LogInformation("Data loading start");

            // One snapshot of tagged persons is taken before any change and used by both passes.
            // Persons added by Update are therefore not in it, and DeleteNotRelevant cannot remove
            // them.
            var allPersons = await GetAllPercoPersonsAsync().ConfigureAwait(false);
            await Update(nodeRoot.childNodes, allPersons).ConfigureAwait(false);
            await DeleteNotRelevant(nodeRoot.childNodes, allPersons).ConfigureAwait(false);

            Logger.LogInformation("Data loading successful");

            return true;
        }

        private void HandleError()
        {
            // The SDK writes its error description into this fresh document, and only the error
            // attribute of the first error element is logged.
            var xmlDom = new DOMDocumentClass();
            var xmlProcIns = xmlDom.createProcessingInstruction("xml", "version='1.0' encoding='UTF-8' standalone='yes'");
            xmlDom.appendChild(xmlProcIns);

            _perco.GetErrorDescription(xmlDom);
            var errorNode = xmlDom.getElementsByTagName("error").get_item(0);
            if (errorNode == default)
            {
                Logger.LogError("Perco: unknown error");
                return;
            }

            var err = errorNode.attributes.getNamedItem("error").text;
            Logger.LogError(err);
        }

        private static DOMDocument GetStaffRequest()
        {
            var xmlDom = new DOMDocumentClass();
            var xmlProcIns = xmlDom.createProcessingInstruction("xml", "version='1.0' encoding='UTF-8' standalone='yes'");
            xmlDom.appendChild(xmlProcIns);
            // The request is a single documentrequest root whose attributes select what GetData
            // returns into this same document.
            var xmlRoot = xmlDom.createElement("documentrequest");
            xmlRoot.setAttribute("type", "staff");
            xmlRoot.setAttribute("mode_display", "employ_and_dismiss");
            xmlRoot.setAttribute("get_photo", "true");
            xmlRoot.setAttribute("subdiv", "");
            xmlDom.appendChild(xmlRoot);
            return xmlDom;
        }

        private async Task Update(IXMLDOMNodeList nodes, IReadOnlyList<PersonData> allPersons)
        {
            // Only direct children of the staff element are visited here, while GetPersonIds also
            // walks nested nodes.
            foreach (IXMLDOMNode node in nodes)
            {
                if (!IsValid(node))
                {
                    continue;
                }

                var personID = node.attributes.getNamedItem("id_internal").text;
                // Matching compares id_internal text with the decimal form of the stored Int32:
                // id_internal "1234" is stored as 1234, and Parse gives back "1234".
                var currentPerson = allPersons.FirstOrDefault(x => Parse(x) == personID);
                if (currentPerson == null)
                {
                    await AddPersonAsync(node).ConfigureAwait(false);
                }
                else
                {
                    // A known employee is deleted and added again rather than edited, so names,
                    // photo and key card are rewritten on every sync.
                    await DeletePersonAsync(currentPerson.PersonID).ConfigureAwait(false);
                    await AddPersonAsync(node).ConfigureAwait(false);
                }
            }
        }

        private async Task AddPersonAsync(IXMLDOMNode node)
        {
            var keyCard = "";
            // The key card is the identifier attribute of the first child of the first identifiers
            // element. With none it stays "", which GetClassSource stores as 0.
            var identifiers = node.selectNodes("identifiers");
            if (identifiers.length > 0)
            {
                var identifiersNode = identifiers.nextNode();
                if (identifiersNode.firstChild is { } identifierNode)
                {
                    keyCard = GetIdentifier(identifierNode);
                }
            }

            var person = Convert(node, keyCard);

            await AnalyticsHttpService.AddPersonAsync(person, _cancellationToken).ConfigureAwait(false);
        }

        private static string GetIdentifier(IXMLDOMNode identifierNode)
        {
            return identifierNode.attributes.getNamedItem("identifier").text;
        }

        private async Task DeletePersonAsync(string personID)
        {
            // The object to delete is named by the analytics PersonID, not by id_internal.
            var deleteRequest = new ModifyObjectRequest
            {
                ObjectID = personID
            };

            await AnalyticsHttpService.DeletePersonAsync(deleteRequest, _cancellationToken).ConfigureAwait(false);
        }

        private async Task DeleteNotRelevant(IXMLDOMNodeList nodes, IEnumerable<PersonData> allPersons)
        {
            // For example, snapshot persons with ids 1, 2 and 3 and valid nodes with ids 1 and 3
            // delete only person 2. A person whose node lost its photo path also counts as gone.
            var actualPersonIds = GetPersonIds(nodes);
            var personIdsForDelete = allPersons
                .Where(x => !actualPersonIds.Contains(Parse(x)))
                .Select(x => x.PersonID)
                .ToList();
            foreach (var personId in personIdsForDelete)
            {
                await DeletePersonAsync(personId).ConfigureAwait(false);
            }
        }

        private IReadOnlyList<string> GetPersonIds(IXMLDOMNodeList nodes)
        {
            // Collects id_internal from every valid node and, recursively, from valid nodes nested
            // under it; children of an invalid node are not visited.
            var personIds = new List<string>();
            foreach (IXMLDOMNode node in nodes)
            {
                if (IsValid(node))
                {
                    personIds.Add(node.attributes.getNamedItem("id_internal").text);
                    if (node.childNodes.length > 0)
                    {
                        var childrenIds = GetPersonIds(node.childNodes);
                        personIds = personIds.Concat(childrenIds).ToList();
                    }
                }
            }

            return personIds;
        }

        /// <summary>
        /// The id_internal that GetClassSource keeps in the first four bytes of SourceData.
        /// </summary>
        private static string Parse(PersonData person)
        {
            // Bytes are read in machine order, the same order GetClassSource wrote them with
            // BitConverter. No source, or fewer than four bytes, gives null. Such a person matches
            // no node and is deleted by DeleteNotRelevant.
            return person.ClassSource?.SourceData is { Length: >= 4 } sourceData
                ? BitConverter.ToInt32(sourceData, 0).ToString()
                : default;
        }

        private async Task<IReadOnlyList<PersonData>> GetAllPercoPersonsAsync()
        {
            var allPersons = await AnalyticsHttpService
                .GetAllPersonsAsync(_cancellationToken)
                .ConfigureAwait(false);

            return allPersons
                .Where(x => !x.IsDeleted && x.ClassSource?.SourceData != null && IsPercoFace(x))
                .ToList();
        }

        private static bool IsPercoFace(PersonData face)
        {
            return face?.ClassSource?.SourceName == ClassSourceName;
        }

        private PersonData Convert(IXMLDOMNode node, string identifier)
        {
            // Each attribute must be present, because getNamedItem gives null for a missing one
            // and reading text from it throws.
            var firstName = node.attributes.getNamedItem("first_name").text;
            var lastName = node.attributes.getNamedItem("last_name").text;
            var middleName = node.attributes.getNamedItem("middle_name").text;
            var photo = GetPhoto(node);
            var classSource = GetClassSource(node.attributes.getNamedItem("id_internal").text, identifier);

            return new PersonData
            {
                FirstName = firstName,
                LastName = lastName,
                MiddleName = middleName,
                Photo = photo,
                ClassSource = classSource,
                Groups = new List<PersonGroup>()
            };
        }

        private static ClassSource GetClassSource(string token, string identifier)
        {
            // Both texts must be decimal Int32 values, or System.Convert throws and the whole sync
            // ends with false.
            var tokenId = System.Convert.ToInt32(token);
            var keyCardId = identifier != "" ? System.Convert.ToInt32(identifier) : 0;

            // Bytes 0 to 3 hold id_internal and bytes 4 to 7 the key card, in BitConverter order.
            // On a little-endian machine, token "1234" with no card gives D2 04 00 00 and then
            // four zero bytes.
            var data = new byte[8];
            BitConverter.GetBytes(tokenId).CopyTo(data, 0);
            BitConverter.GetBytes(keyCardId).CopyTo(data, 4);
            return new ClassSource
            {
                SourceName = ClassSourceName,
                SourceData = data
            };
        }

        private static bool IsValid(IXMLDOMNode node)
        {
            // A node is valid only if it has attributes and a photo path that loads as an image; a
            // missing or undecodable photo file throws instead of returning false.
            if (node.attributes.length == 0)
            {
                return false;
            }

            var photo = GetPhoto(node);
            if (photo == null)
            {
                return false;
            }

            return true;
        }

        private static byte[] GetPhoto(IXMLDOMNode node)
        {
            // An empty path_photo marks the node invalid. Otherwise the file is opened twice for
            // each added employee, once in IsValid and once in Convert.
            var path = node.attributes.getNamedItem("path_photo").text;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The using declarations dispose the image before the stream, which Image.FromStream
            // needs open for as long as the image lives.
            using var fs = new FileStream(path, FileMode.Open);
            using var image = Image.FromStream(fs);
            var converter = new ImageConverter();
            return (byte[]) converter.ConvertTo(image, typeof(byte[]));
        }

        public async Task<IReadOnlyList<CutChannelInfo>> GetChannelsAsync()
        {
            try
            {
                var channels = await AnalyticsHttpService.GetChannelsAsync(_cancellationToken).ConfigureAwait(false);
                return channels.Select(x => new CutChannelInfo
                {
                    Index = x.Index, Source = x.Source, IsEnabled = x.IsEnabled, Name = x.Name
                }).ToList();
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so the GetChannels action fails instead of
                // returning a value.
                Logger.LogError(ex.Message);
                throw;
            }
        }
    }
}
