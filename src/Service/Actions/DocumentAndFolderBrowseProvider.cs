/*
 * Exposes an SFTP server as a browsable tree of folders and documents. The host asks for a node,
 * then for its children. Both calls take a pooled connection from the shared Connector and release
 * it when they return. A requested node is always reported as a folder. Listing children first
 * checks that the path is a directory, then maps each entry to a browse node. Whether a child can
 * be selected depends on the two checkbox settings: one for documents and one for folders.
 */
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Sdk.Service;
using PriraTor.Connectors.Sdk.Service.Actions;
using PriraTor.Connectors.Sdk.Service.Authorisation;
using PriraTor.Connectors.Sdk.Service.Actions.Browse;
using PriraTor.Connectors.Sftp.Library;
using PriraTor.Connectors.Sftp.Library.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Sftp.Service.Actions
{
    [ActionDescriptor("DocumentAndFolder", "Browse for Documents and Folders", Description = "Browse for documents and folders.")]
    internal class DocumentAndFolderBrowseProvider : IBrowse
    {
        /// <summary>
        /// Shared connector whose connection pool every call of this provider draws from.
        /// </summary>
        private readonly Connector _connector;

        public DocumentAndFolderBrowseProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings browse_settings)
        {
            return Settings.SettingDefinitions(context, browse_settings);
        }

        /// <summary>
        /// Derives a display name from the last path segment, e.g. "/home/user/docs/" is trimmed to
        /// "/home/user/docs", split into "", "home", "user", "docs", and gives "docs". A null,
        /// empty or "/" id gives "Root".
        /// </summary>
        private string GetFolderName(string node_id)
        {
            if (string.IsNullOrEmpty(node_id) || node_id == "/")
            {
                return "Root";
            }

            return node_id.TrimEnd('/').Split('/').Last() ?? "Root";
        }

        /// <summary>
        /// Opens a connection only to prove the logon works. It then builds the node from the id
        /// alone, without asking the server whether the path exists, and returns it with an empty
        /// property list.
        /// </summary>
        public async Task<GetNodeResult> GetNodeAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings browse_settings, string node_id, CancellationToken cancellation_token)
        {
            IPooledConnection connection = null;
            try
            {
                var settings = new Settings(browse_settings);

                // get a connection from the pool
                var result = _connector.CreateConnection(context, connection_settings, out connection);

                // On logon failure, a fixed message is put before the errors from
                // CreateConnection, and the connector's status is passed on unchanged.
                if (result.Status != StatusCodes.Success)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Error logging on");
                    return new GetNodeResult(result.Status, new[] { "Error logging on" }.Concat(result.Errors));
                }

                // A null id means the server root.
                node_id = node_id ?? "/";

                var properties = new List<NodeProperty>();

                // Every node returned here is an unselectable container that claims to have
                // children, whatever the path actually is.
                var item = new BrowseNode
                {
                    Id = node_id,
                    Name = GetFolderName(node_id),
                    CanSelect = false,
                    IsContainer = true,
                    HasChildren = true
                };

                return new GetNodeResult(StatusCodes.Success, properties, item);
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return new GetNodeResult(StatusCodes.Error, ex.Message);
            }
            finally
            {
                // Runs on every exit path, including a failed logon, because CreateConnection can
                // hand back an acquired connection while still reporting an error.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Lists the direct children of a server folder. If the existence check fails, its error
        /// message is returned. A path that exists but is not a directory gives "Path was not a
        /// folder". A listing failure gives the listing's error message. Only a successful listing
        /// gives the nodes together with their display columns.
        /// </summary>
        public async Task<GetChildrenResult> GetChildrenAsync(IContext context, ISettings connection_settings, ClientAuthorisation client_authorisation, ISettings browse_settings, string node_id, CancellationToken cancellation_token)
        {
            IPooledConnection connection = null;
            Settings settings = null;
            try
            {
                settings = new Settings(browse_settings);

                // get a connection from the pool
                var result = _connector.CreateConnection(context, connection_settings, out connection);

                if (result.Status != StatusCodes.Success)
                {
                    context.LogDebugMessage(LogLevel.Warning, "Error logging on");
                    return new GetChildrenResult(result.Status, new[] { "Error logging on" }.Concat(result.Errors));
                }

                var client = connection.Instance;

                node_id = node_id ?? "/";

                List<BrowseNode> nodes = null;
                var node_attributes = new List<NodeProperty>();

                SftpClientResult<List<FtpNode>> folder_result = null;

                // DirectoryExists reports two things: whether the check itself ran (Success) and
                // whether the path is a directory (Value).
                var folder_exists = client.DirectoryExists(node_id);

                if (folder_exists.Success)
                {
                    if (folder_exists.Value)
                    {
                        // get the contents of the folder
                        folder_result = client.GetFolderChildren(node_id);
                        if (folder_result.Success)
                        {
                            // Each entry becomes a node whose selectability depends on its kind
                            // and the current browse settings.
                            nodes = folder_result.Value.Select(x => MakeBrowseNode(x, CanSelectNode(settings, x))).ToList();
                            node_attributes = GetDisplayProperties();
                        }
                    }
                }
                else
                {
                    return new GetChildrenResult(StatusCodes.Error, folder_exists.ErrorMessage);
                }

                // folder_result stays null only when the check succeeded but the path was not a
                // directory.
                if (folder_result == null)
                {
                    return new GetChildrenResult(StatusCodes.Error, "Path was not a folder");
                }

                if (folder_result?.Success == true)
                {
                    return new GetChildrenResult(StatusCodes.Success, node_attributes, nodes);
                }
                else
                {
                    return new GetChildrenResult(StatusCodes.Error, folder_result?.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                return new GetChildrenResult(StatusCodes.Error, ex.Message);
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Column definitions for the child list. Their ids match the property keys written by
        /// MakeBrowseNode, so each column finds its value.
        /// </summary>
        private List<NodeProperty> GetDisplayProperties()
        {
            var results = new List<NodeProperty>();

            results.Add(new NodeProperty("Id", "Id", Sdk.Service.Actions.NodePropertyTypes.String));
            results.Add(new NodeProperty("Name", "Name", Sdk.Service.Actions.NodePropertyTypes.String));
            results.Add(new NodeProperty("Size", "Size", Sdk.Service.Actions.NodePropertyTypes.String));
            results.Add(new NodeProperty("Type", "Type", Sdk.Service.Actions.NodePropertyTypes.String));

            return results;
        }

        /// <summary>
        /// Uses the entry's full path as the node id, so the host can pass it straight back as
        /// node_id to list that folder. Only directories are marked as containers with children.
        /// </summary>
        private BrowseNode MakeBrowseNode(FtpNode node, bool can_select = false)
        {
            return new BrowseNode
            {
                Id = node.Path,
                Name = node.Name,
                CanSelect = can_select,
                IsContainer = node.IsDirectory,
                HasChildren = node.IsDirectory,
                Properties = new Dictionary<string, string>()
                {
                    { "Id", node.Path },
                    { "Name", node.Name },
                    { "Size", CommonFunctions.FormatFileSize(node.Size) },
                    { "Type", node.IsDirectory ? "Folder" : "Document" },
                }
            };
        }

        /// <summary>
        /// Files follow the BrowseDocuments setting and directories follow BrowseFolders. With the
        /// defaults, documents can be selected and folders cannot.
        /// </summary>
        private static bool CanSelectNode(Settings settings, FtpNode node)
        {
            if (!node.IsDirectory)
            {
                return settings.BrowseDocuments;
            }

            return settings.BrowseFolders;
        }

        private class Settings
        {
            public const string BROWSE_FOLDERS = "BrowseFolders";
            public const string BROWSE_DOCUMENTS = "BrowseDocuments";

            public const string SERVER_HANDLE = "Server";

            public bool BrowseFolders { get; }
            public bool BrowseDocuments { get; }

            public int MaxResults { get; }

            /// <summary>
            /// Settings are read again on every call, so changes take effect on the next browse.
            /// </summary>
            public Settings(ISettings action_settings)
            {
                BrowseFolders = action_settings[BROWSE_FOLDERS].Checked;
                BrowseDocuments = action_settings[BROWSE_DOCUMENTS].Checked;
            }

            /// <summary>
            /// Registers the two checkboxes. Documents are checked by default and folders are not.
            /// </summary>
            public static bool SettingDefinitions(IContext context, ISettings browse_settings)
            {
                browse_settings.AddCheckBoxSetting(BROWSE_DOCUMENTS, "Browse Documents", "Browse for Documents to select", "true", "false", true);
                browse_settings.AddCheckBoxSetting(BROWSE_FOLDERS, "Browse Collections", "Browse for Folders to select", "true", "false", false);
                return true;
            }
        }
    }
}
