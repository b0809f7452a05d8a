/*
 * Builds a connector the way a host would, so that tests can call it directly. Client and Service
 * share one path: they find the connector in the SftpClient assembly, then call Load,
 * RegisterActions and SettingDefinitions on one shared ConsoleContext. Next they fill the
 * connection settings for the local server, create the named action and let it define its own
 * settings. AnswerDialog acts as the user of a BrowseDialog from a background thread while the
 * test's own call waits for that dialog.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Host;
using PriraTor.Connectors.Sftp.Library;
using PriraTor.Connectors.Sftp.UI.Forms;
using ClientSdk = PriraTor.Connectors.Sdk.Client;
using ServiceSdk = PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Sftp.Tests
{
    /// <summary>
    /// One action of a connector, loaded as the host loads it: the connector found by reflection,
    /// its actions registered, its connection and action settings defined, the connection filled in
    /// for the local server.
    /// </summary>
    public class HostedAction
    {
        /// <summary>
        /// Every connector type is looked up in the assembly that holds SftpClient.
        /// </summary>
        private static readonly Assembly Connectors = typeof(SftpClient).Assembly;

        /// <summary>
        /// Collects the log lines that Logged searches, and is passed to every connector and action
        /// call.
        /// </summary>
        public ConsoleContext Context { get; } = new ConsoleContext();
        public SettingCollection Connection { get; } = new SettingCollection();
        public SettingCollection Settings { get; } = new SettingCollection();
        public FieldSet Fields { get; } = new FieldSet();
        public DocumentReferenceCollection References { get; } = new DocumentReferenceCollection();
        /// <summary>
        /// Only Service sets this, so it stays null on a HostedAction built by Client.
        /// </summary>
        public ServiceSdk.IConnector ServiceConnector { get; private set; }
        /// <summary>
        /// Typed as object because the client and service providers are cast to different
        /// interfaces, and As casts it for the test.
        /// </summary>
        public object Provider { get; private set; }

        public static HostedAction Client(SftpServer server, string action_id)
        {
            var hosted = new HostedAction();
            var connector = ConnectorLoader.Create<ClientSdk.IConnector>(Connectors);
            var registry = new ConnectorActions();
            connector.Load(hosted.Context);
            connector.RegisterActions(hosted.Context, registry);
            connector.SettingDefinitions(hosted.Context, hosted.Connection);
            // Fill indexes the settings by name, so the connector's SettingDefinitions must run
            // first to create those entries.
            server.Fill(hosted.Connection);
            hosted.Provider = registry.Create(action_id);
            ((ClientSdk.Actions.IActionProvider)hosted.Provider).SettingDefinitions(hosted.Context, hosted.Settings);
            return hosted;
        }

        public static HostedAction Service(SftpServer server, string action_id)
        {
            var hosted = new HostedAction();
            var connector = ConnectorLoader.Create<ServiceSdk.IConnector>(Connectors);
            var registry = new ConnectorActions();
            connector.Load(hosted.Context);
            connector.RegisterActions(hosted.Context, registry);
            connector.SettingDefinitions(hosted.Context, hosted.Connection);
            server.Fill(hosted.Connection);
            hosted.ServiceConnector = connector;
            // A null action_id builds only the connector, for tests that call connector methods
            // such as CheckUserAuth; the ?. on the next line then skips the action settings.
            hosted.Provider = action_id == null ? null : registry.Create(action_id);
            ((ServiceSdk.Actions.IActionProvider)hosted.Provider)?.SettingDefinitions(hosted.Context, hosted.Settings);
            return hosted;
        }

        public T As<T>()
        {
            // Throws InvalidCastException when the provider does not implement T.
            return (T)Provider;
        }

        public bool Logged(string text)
        {
            // Substring match over each logged line, so part of a message is enough.
            return Context.Lines.Any(x => x.Contains(text));
        }

        /// <summary>
        /// Does what a user does with the next BrowseDialog shown: opens the tree down to the path,
        /// selects it and presses OK, or presses Cancel when path is null. A dialog still open
        /// after that is closed, so that a test fails instead of waiting.
        /// </summary>
        public static void AnswerDialog(string path)
        {
            // A background thread, so a dialog that never appears does not keep the test process
            // alive.
            new Thread(() =>
            {
                BrowseDialog dialog = null;
                // Polls up to 200 times at 100 ms, about 20 seconds; if no visible dialog shows up
                // by then, nothing is done.
                for (int i = 0; i < 200 && dialog == null; i++)
                {
                    Thread.Sleep(100);
                    dialog = Application.OpenForms.OfType<BrowseDialog>().FirstOrDefault(x => x.Visible);
                }
                // Invoke runs the clicks on the dialog's UI thread, where its controls must be
                // used.
                dialog?.Invoke((Action)(() =>
                {
                    var tree = dialog.Controls.OfType<TreeView>().Single();
                    var buttons = dialog.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>();
                    if (path != null)
                    {
                        var node = tree.Nodes[0];
                        // Each segment expands the current node and then steps into the child
                        // whose Text matches exactly. For "/a/b" the walk goes root, then "a",
                        // then "b", and First throws if a name is absent.
                        foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            node.Expand();
                            node = node.Nodes.Cast<TreeNode>().First(x => x.Text == name);
                        }
                        tree.SelectedNode = node;
                    }
                    buttons.Single(x => x.Text == (path != null ? "OK" : "Cancel")).PerformClick();
                    // Covers a click that did not close the dialog, so the waiting call still
                    // returns.
                    if (dialog.Visible)
                    {
                        dialog.Close();
                    }
                }));
            }) { IsBackground = true }.Start();
        }
    }
}
