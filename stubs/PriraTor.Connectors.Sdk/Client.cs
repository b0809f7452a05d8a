/*
 * Stand-in for the host application's SDK: what a desktop (Client) connector is given and returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public enum ActionResult
    {
        Success,
        Warning,
        Error,
        Failed,
        Cancel
    }

    public enum ConnectorTextBoxValidations
    {
        None,
        Integer,
        Numeric
    }

    public enum ConnectorBrowseButtons
    {
        Browse,
        Folder,
        FileClient
    }

    public enum ConnectorEditModes
    {
        Editable,
        Direct,
        ReadOnly
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : ActionDescriptorBaseAttribute
    {
        public ActionDescriptorAttribute(string id, string name) : base(id, name)
        {
        }
    }

    public interface IContext : IContextBase
    {
        IWin32Window OwnerWindow { get; }

        IProgressItems ProgressItems { get; }

        void LogUserErrorMessage(string message);
    }

    public interface IProgressItems
    {
        IProgressItem CreateItem(string title, string description, int steps, int position, IWin32Window owner);
    }

    public interface IProgressItem : IDisposable
    {
        string StatusMessage { get; set; }

        void Complete(string message);
    }

    public interface ISetting
    {
        string Id { get; }
        string Value { get; }
        bool Checked { get; }
        bool Visible { get; set; }

        int ValueAsInt32(int default_value);
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }

        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        void AddTextSetting(string id, string name, string description = "", ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None, string default_value = "", string category = "", string tooltip = "");
        void AddPasswordSetting(string id, string name, string description, string default_value = "");
        void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons browse_button = ConnectorBrowseButtons.Browse, ConnectorEditModes edit_mode = ConnectorEditModes.Editable, string default_value = "", string category = "", string tooltip = "");
        void AddCheckBoxSetting(string id, string name, string description, string checked_value = "true", string unchecked_value = "false", bool default_checked = false, string category = "", string tooltip = "");
        void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, IEnumerable<string> options, string category = "", string tooltip = "");
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public IContext Context { get; set; }
        public ISettings ConnectionSettings { get; set; }
        public ISettings ActionSettings { get; set; }
        public ISetting CurrentSetting { get; set; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }

    public interface IConnectorActions
    {
        void RegsiterType<TAction, TProvider>(Func<TProvider> create) where TProvider : TAction;
    }

    public interface IConnector
    {
        string Id { get; }
        string DisplayName { get; }
        string DocumentationPath { get; }
        string Description { get; }

        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        ActionResult Heartbeat(IContext context);
        ActionResult Load(IContext context);
        ActionResult Unload(IContext context);
    }

    public interface IDocumentInfo
    {
    }
}

namespace PriraTor.Connectors.Sdk.Client.Constants
{
    public interface IActionProvidersIds
    {
        string ImportDocument { get; }
        string ImportDocuments { get; }
    }
}

namespace PriraTor.Connectors.Sdk.Client.Tools
{
    using System.Drawing;

    public static class DialogHelper
    {
        /// <summary>
        /// Shows the form modally over the owner, placed where the position setting last saw it,
        /// and keeps its position there as "x,y" when it closes.
        /// </summary>
        public static DialogResult ShowDialog(IContext context, Form form, ISetting position_setting, IWin32Window owner)
        {
            var position = (position_setting?.Value ?? "").Split(',');
            if (position.Length == 2 && int.TryParse(position[0], out int x) && int.TryParse(position[1], out int y))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(x, y);
            }
            form.FormClosed += (sender, e) =>
            {
                if (position_setting is Host.Setting setting)
                {
                    setting.Value = $"{form.Location.X},{form.Location.Y}";
                }
            };
            context.LogDebugMessage(LogLevel.Trace, $"Showing dialog {form.Text}");
            return form.ShowDialog(owner);
        }
    }
}
