/*
 * Stand-in for the host application's SDK: the plain host-side classes that a host hands to a
 * connector (settings, a context that logs to the console, the action registry, document
 * references, a field set, progress items).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;
using ClientSdk = PriraTor.Connectors.Sdk.Client;
using ServiceSdk = PriraTor.Connectors.Sdk.Service;

namespace PriraTor.Connectors.Sdk.Host
{
    public static class ConnectorLoader
    {
        /// <summary>
        /// Creates the connector of the given SDK interface that the assembly holds, public or not,
        /// as the host finds it.
        /// </summary>
        public static T Create<T>(Assembly assembly)
        {
            var type = assembly.GetTypes().Single(x => typeof(T).IsAssignableFrom(x) && !x.IsAbstract);
            return (T)Activator.CreateInstance(type, true);
        }
    }

    public class Setting : ClientSdk.ISetting, ServiceSdk.ISetting
    {
        public Setting(string id, string name, string description, string default_value, string checked_value = "true")
        {
            Id = id;
            Name = name;
            Description = description;
            Value = default_value;
            CheckedValue = checked_value;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public string CheckedValue { get; }
        public bool Visible { get; set; } = true;
        public string Value { get; set; }

        public bool Checked => string.Equals(Value, CheckedValue, StringComparison.OrdinalIgnoreCase);

        public int ValueAsInt32(int default_value)
        {
            return int.TryParse(Value, out int value) ? value : default_value;
        }
    }

    /// <summary>
    /// The settings of a connection or of one action. Reading a setting that was never defined
    /// gives an empty one.
    /// </summary>
    public class SettingCollection : ClientSdk.ISettings, ServiceSdk.ISettings
    {
        private readonly Dictionary<string, Setting> _settings = new Dictionary<string, Setting>();

        public IEnumerable<Setting> All => _settings.Values;

        public Setting this[string id] => _settings.TryGetValue(id, out Setting setting) ? setting : new Setting(id, id, "", null);

        ClientSdk.ISetting ClientSdk.ISettings.this[string id] => this[id];
        ServiceSdk.ISetting ServiceSdk.ISettings.this[string id] => this[id];

        public event EventHandler<ClientSdk.SettingBrowsingEventArgs> SettingBrowsing;

        public bool IsDefined(string id) => _settings.ContainsKey(id);

        private void Add(Setting setting) => _settings[setting.Id] = setting;

        public void AddTextSetting(string id, string name, string description = "", ClientSdk.ConnectorTextBoxValidations validation = ClientSdk.ConnectorTextBoxValidations.None, string default_value = "", string category = "", string tooltip = "")
            => Add(new Setting(id, name, description, default_value));

        public void AddTextSetting(string id, string name, string description, ServiceSdk.TextBoxValidations validation, string default_value)
            => Add(new Setting(id, name, description, default_value));

        public void AddPasswordSetting(string id, string name, string description, string default_value = "")
            => Add(new Setting(id, name, description, default_value));

        public void AddBrowseSetting(string id, string name, string description, ClientSdk.ConnectorBrowseButtons browse_button = ClientSdk.ConnectorBrowseButtons.Browse, ClientSdk.ConnectorEditModes edit_mode = ClientSdk.ConnectorEditModes.Editable, string default_value = "", string category = "", string tooltip = "")
            => Add(new Setting(id, name, description, default_value));

        public void AddCheckBoxSetting(string id, string name, string description, string checked_value = "true", string unchecked_value = "false", bool default_checked = false, string category = "", string tooltip = "")
            => Add(new Setting(id, name, description, default_checked ? checked_value : unchecked_value, checked_value));

        public void AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked)
            => AddCheckBoxSetting(id, name, description, checked_value, unchecked_value, default_checked, "", "");

        public void AddListSetting(string id, string name, string description, ClientSdk.ConnectorEditModes edit_mode, string default_value, IEnumerable<string> options, string category = "", string tooltip = "")
            => Add(new Setting(id, name, description, default_value));

        public void AddListSetting(string id, string name, string description, string default_value, IEnumerable<string> options)
            => AddListSetting(id, name, description, ClientSdk.ConnectorEditModes.ReadOnly, default_value, options);

        /// <summary>
        /// What the host does when the user presses the setting's browse button: the handlers get
        /// the setting, and its value becomes their NewValue unless they cancel. True when applied.
        /// </summary>
        public bool PressBrowseButton(ClientSdk.IContext context, SettingCollection connection_settings, string id)
        {
            var args = new ClientSdk.SettingBrowsingEventArgs
            {
                Context = context,
                ConnectionSettings = connection_settings,
                ActionSettings = this,
                CurrentSetting = this[id],
                NewValue = this[id].Value
            };
            SettingBrowsing?.Invoke(this, args);
            if (args.Cancel)
            {
                return false;
            }
            this[id].Value = args.NewValue;
            return true;
        }
    }

    /// <summary>
    /// Writes every log line to the console and keeps it in Lines.
    /// </summary>
    public class ConsoleContext : ClientSdk.IContext, ServiceSdk.IContext
    {
        public List<string> Lines { get; } = new List<string>();

        public IWin32Window OwnerWindow { get; set; }

        public ProgressItemCollection ProgressItems { get; } = new ProgressItemCollection();

        ClientSdk.IProgressItems ClientSdk.IContext.ProgressItems => ProgressItems;

        public void Write(string line)
        {
            lock (Lines)
            {
                Lines.Add(line);
            }
            Console.WriteLine(line);
        }

        public void LogDebugMessage(LogLevel log_level, string message, params object[] args)
        {
            Write($"[{log_level}] " + (args != null && args.Length > 0 ? string.Format(message, args) : message));
        }

        public void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false)
        {
            for (var e = ex; e != null; e = log_inner_exceptions ? e.InnerException : null)
            {
                Write($"[{log_level}] {e.GetType().Name}: {e.Message}");
            }
        }

        public void LogUserErrorMessage(string message)
        {
            Write($"[User error] {message}");
        }
    }

    public class ProgressItem : ClientSdk.IProgressItem
    {
        public string Title { get; set; }
        public string StatusMessage { get; set; }
        public string CompletedMessage { get; private set; }
        public bool IsComplete { get; private set; }

        public void Complete(string message)
        {
            CompletedMessage = message;
            IsComplete = true;
        }

        public void Dispose()
        {
        }
    }

    public class ProgressItemCollection : List<ProgressItem>, ClientSdk.IProgressItems
    {
        public ClientSdk.IProgressItem CreateItem(string title, string description, int steps, int position, IWin32Window owner)
        {
            var item = new ProgressItem { Title = title, StatusMessage = description };
            Add(item);
            return item;
        }
    }

    /// <summary>
    /// The registry behind RegsiterType: one provider factory for each action interface, found
    /// again by the id of the provider's ActionDescriptor.
    /// </summary>
    public class ConnectorActions : ClientSdk.IConnectorActions, ServiceSdk.IConnectorActions
    {
        private readonly Dictionary<string, Func<object>> _providers = new Dictionary<string, Func<object>>();

        public void RegsiterType<TAction, TProvider>(Func<TProvider> create) where TProvider : TAction
        {
            var id = typeof(TProvider).GetCustomAttribute<ActionDescriptorBaseAttribute>().Id;
            _providers[id] = () => create();
        }

        public object Create(string action_id)
        {
            return _providers[action_id]();
        }
    }

    public class DocumentReference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string Path { get; set; }
        public DocumentReferenceTypes ReferenceType { get; set; }
    }

    public class DocumentReferenceCollection : List<DocumentReference>, IDocumentReferenceCollection
    {
        public void Add(string id, string name, string value, string display_value, string path, DocumentReferenceTypes reference_type)
        {
            Add(new DocumentReference { Id = id, Name = name, Value = value, DisplayValue = display_value, Path = path, ReferenceType = reference_type });
        }
    }

    public class Field : ClientSdk.Actions.Upload.IField, ServiceSdk.Actions.Upload.IField
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The upload fields that a connector defines, with the values the user gives them.
    /// </summary>
    public class FieldSet : ClientSdk.Actions.Upload.IFieldSet, ClientSdk.Actions.Upload.IFieldSetDefinition, ClientSdk.Actions.Upload.ICustomFields,
        ServiceSdk.Actions.Upload.IFieldSet, ServiceSdk.Actions.Upload.IFieldSetDefinition, ServiceSdk.Actions.Upload.ICustomFields
    {
        public Dictionary<string, Field> Fields { get; } = new Dictionary<string, Field>();

        IReadOnlyDictionary<string, ClientSdk.Actions.Upload.IField> ClientSdk.Actions.Upload.IFieldSet.Fields
            => Fields.ToDictionary(x => x.Key, x => (ClientSdk.Actions.Upload.IField)x.Value);

        IReadOnlyDictionary<string, ServiceSdk.Actions.Upload.IField> ServiceSdk.Actions.Upload.IFieldSet.Fields
            => Fields.ToDictionary(x => x.Key, x => (ServiceSdk.Actions.Upload.IField)x.Value);

        public string[] AvailableFieldTypes { get; set; }
        public bool AllowArbitraryFieldNameEntry { get; set; }

        public void AddField(string name, string default_value, bool is_static, string[] field_types, string field_type, int min_length, int max_length, ClientSdk.Actions.Upload.ValueRequiredTypes value_required, bool can_browse)
            => AddField(name, default_value, is_static, field_types, field_type);

        public void AddField(string name, string default_value, bool is_static, string[] field_types, string field_type)
        {
            Fields[name] = new Field { Name = name, Value = default_value };
        }
    }
}
