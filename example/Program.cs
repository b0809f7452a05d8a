/*
 * Does the host application's part, and no more: loads the connector assembly, finds its Client or
 * Service connector by reflection, defines the connection and action settings, fills them from
 * Name=Value arguments, runs one action with the inputs a host hands it, and prints what came back.
 *
 *   Example.exe client|service ACTION_ID [Name=Value ...] [--target=DIR] [--document=PATH]
 *       [--index=PATH] [--node=ID] [--import=WILDCARDS] [--delete=WILDCARDS] [--field:NAME=VALUE]
 *       [--browse=SETTING_ID] [--browse-field=NAME]
 *
 * ACTION_ID is an ActionDescriptor id, or CheckUserAuth for the Service connector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PriraTor.Connectors.Sdk.Host;
using ClientSdk = PriraTor.Connectors.Sdk.Client;
using ServiceSdk = PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Sftp.Example
{
    internal static class Program
    {
        private static readonly ConsoleContext Context = new ConsoleContext();
        private static readonly SettingCollection ConnectionSettings = new SettingCollection();
        private static readonly SettingCollection ActionSettings = new SettingCollection();
        private static readonly FieldSet Fields = new FieldSet();
        private static readonly DocumentReferenceCollection References = new DocumentReferenceCollection();
        private static readonly Dictionary<string, string> Options = new Dictionary<string, string>();

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe client|service ACTION_ID [Name=Value ...] [--option=value ...]");
                return 2;
            }
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriraTor.Connectors.Sftp.dll"));
            var registry = new ConnectorActions();
            bool success = args[0] == "client" ? RunClient(assembly, registry, args) : RunService(assembly, registry, args);
            return success ? 0 : 1;
        }

        private static string Option(string name) => Options.TryGetValue(name, out string value) ? value : null;

        private static string[] Wildcards(string name) => (Option(name) ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Name=Value sets a connection or action setting; --name=value is a host-side input.
        /// </summary>
        private static void ReadArguments(IEnumerable<string> args)
        {
            foreach (var arg in args)
            {
                int equals = arg.IndexOf('=');
                string name = equals < 0 ? arg : arg.Substring(0, equals);
                string value = equals < 0 ? "" : arg.Substring(equals + 1);
                if (name.StartsWith("--field:"))
                {
                    Fields.Fields[name.Substring(8)].Value = value;
                }
                else if (name.StartsWith("--"))
                {
                    Options[name.Substring(2)] = value;
                }
                else
                {
                    var settings = ConnectionSettings.IsDefined(name) ? ConnectionSettings : ActionSettings;
                    if (!settings.IsDefined(name))
                    {
                        throw new ArgumentException($"No setting {name}: " + string.Join(", ", ConnectionSettings.All.Concat(ActionSettings.All).Select(x => x.Id)));
                    }
                    settings[name].Value = value;
                }
            }
        }

        private static bool RunClient(Assembly assembly, ConnectorActions registry, string[] args)
        {
            var connector = ConnectorLoader.Create<ClientSdk.IConnector>(assembly);
            connector.Load(Context);
            connector.RegisterActions(Context, registry);
            connector.SettingDefinitions(Context, ConnectionSettings);
            var provider = (ClientSdk.Actions.IActionProvider)registry.Create(args[1]);
            provider.SettingDefinitions(Context, ActionSettings);
            var upload = provider as ClientSdk.Actions.IUploadDocument;
            upload?.GetBuiltinUploadFields(Context, ConnectionSettings, ActionSettings, Fields);
            ReadArguments(args.Skip(2));

            string returned_path = null;
            ClientSdk.ActionResult result;
            if (Option("browse") != null)
            {
                bool applied = ActionSettings.PressBrowseButton(Context, ConnectionSettings, Option("browse"));
                Console.WriteLine($"Browse {Option("browse")}: {(applied ? "set to" : "cancelled, still")} {ActionSettings[Option("browse")].Value}");
                return applied;
            }
            if (Option("browse-field") != null)
            {
                string value = Fields.Fields[Option("browse-field")].Value;
                result = upload.BrowseStaticFieldValue(Context, ConnectionSettings, ActionSettings, Fields, Option("browse-field"), ref value);
                Console.WriteLine($"Browse field {Option("browse-field")}: {result}, value {value}");
                return result == ClientSdk.ActionResult.Success;
            }
            switch (provider)
            {
                case ClientSdk.Actions.IJobImportDocument import:
                    result = import.ImportDocument(Context, ConnectionSettings, ActionSettings, Wildcards("import"), Wildcards("delete"), Option("target"), out returned_path, References);
                    break;
                case ClientSdk.Actions.IJobImportDocuments import:
                    result = import.ImportDocuments(Context, ConnectionSettings, ActionSettings, Wildcards("import"), Wildcards("delete"), Option("target"), out returned_path, References);
                    break;
                case ClientSdk.Actions.IRoutingImportDocuments import:
                    result = import.ImportDocuments(Context, ConnectionSettings, ActionSettings, Wildcards("import"), Wildcards("delete"), Option("target"), out returned_path, References);
                    break;
                case ClientSdk.Actions.IJobOutputDocument output:
                    result = output.OutputDocument(Context, ConnectionSettings, ActionSettings, Option("document"), References, null);
                    break;
                default:
                    result = upload.UploadDocument(Context, ConnectionSettings, ActionSettings, Fields, Option("document"), Option("index"), References, null);
                    break;
            }
            connector.Unload(Context);

            Console.WriteLine($"Result: {result}");
            Console.WriteLine($"Returned path: {returned_path}");
            foreach (var reference in References)
            {
                Console.WriteLine($"Reference {reference.Id} ({reference.Name}) = {reference.Value}");
            }
            foreach (var item in Context.ProgressItems)
            {
                Console.WriteLine($"Progress {item.Title}: {(item.IsComplete ? item.CompletedMessage : "not complete")}");
            }
            return result == ClientSdk.ActionResult.Success;
        }

        private static bool RunService(Assembly assembly, ConnectorActions registry, string[] args)
        {
            var connector = ConnectorLoader.Create<ServiceSdk.IConnector>(assembly);
            connector.Load(Context);
            connector.RegisterActions(Context, registry);
            connector.SettingDefinitions(Context, ConnectionSettings);
            var provider = args[1] == "CheckUserAuth" ? null : (ServiceSdk.Actions.IActionProvider)registry.Create(args[1]);
            provider?.SettingDefinitions(Context, ActionSettings);
            var upload = provider as ServiceSdk.Actions.IUpload;
            var authorisation = new ServiceSdk.Authorisation.ClientAuthorisation();
            upload?.GetBuiltinUploadFieldsAsync(Context, ConnectionSettings, authorisation, ActionSettings, Fields, CancellationToken.None).Wait();
            ReadArguments(args.Skip(2));

            // The host checks the user's login before it runs an action.
            var result = connector.CheckUserAuth(Context, ConnectionSettings, authorisation);
            Print("CheckUserAuth", result);
            if (provider == null || result.Status != ServiceSdk.StatusCodes.Success)
            {
                connector.Unload(Context);
                return result.Status == ServiceSdk.StatusCodes.Success;
            }

            switch (provider)
            {
                case ServiceSdk.Actions.IBrowse browse:
                    var node = browse.GetNodeAsync(Context, ConnectionSettings, authorisation, ActionSettings, Option("node"), CancellationToken.None).Result;
                    Print("GetNode", node);
                    Console.WriteLine($"Node {node.Node?.Id} ({node.Node?.Name}) container={node.Node?.IsContainer}");
                    var children = browse.GetChildrenAsync(Context, ConnectionSettings, authorisation, ActionSettings, Option("node"), CancellationToken.None).Result;
                    result = children;
                    foreach (var child in children.Nodes ?? new List<ServiceSdk.Actions.Browse.BrowseNode>())
                    {
                        Console.WriteLine($"Child {string.Join(" ", child.Properties.Select(x => $"{x.Key}={x.Value}"))} CanSelect={child.CanSelect}");
                    }
                    break;
                case ServiceSdk.Actions.IDownload download:
                    var content = download.GetContentStreamAsync(Context, ConnectionSettings, authorisation, ActionSettings, Option("node"), CancellationToken.None).Result;
                    result = content;
                    if (content.ContentStream != null)
                    {
                        string saved = Path.Combine(Option("target"), Path.GetFileName(content.FileName));
                        using (var stream = content.ContentStream)
                        using (var file = File.Create(saved))
                        {
                            stream.CopyTo(file);
                        }
                        Console.WriteLine($"Saved {content.ContentLength} bytes of {Path.GetFileName(content.FileName)} to {saved}");
                    }
                    break;
                default:
                    result = upload.UploadDocumentAsync(Context, ConnectionSettings, authorisation, ActionSettings, Fields, Option("document"), Option("index"), References, CancellationToken.None).Result;
                    break;
            }
            connector.Unload(Context);

            Print(args[1], result);
            return result.Status == ServiceSdk.StatusCodes.Success;
        }

        private static void Print(string name, ServiceSdk.ActionResult result)
        {
            Console.WriteLine($"{name}: {result.Status} {string.Join("; ", result.Errors)}".TrimEnd());
        }
    }
}
