/*
 * Stand-in for the host application's SDK: what a server-side (Service) connector is given and
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Service
{
    public enum StatusCodes
    {
        Success,
        Error
    }

    public enum TextBoxValidations
    {
        None,
        Numeric
    }

    public class ActionResult
    {
        public ActionResult()
        {
            Errors = Enumerable.Empty<string>();
        }

        public ActionResult(StatusCodes status) : this()
        {
            Status = status;
        }

        public ActionResult(StatusCodes status, string error) : this(status, error == null ? null : new[] { error })
        {
        }

        public ActionResult(StatusCodes status, IEnumerable<string> errors)
        {
            Status = status;
            Errors = (errors ?? Enumerable.Empty<string>()).ToList();
        }

        public StatusCodes Status { get; set; }
        public IEnumerable<string> Errors { get; }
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
    }

    public interface ISetting
    {
        string Value { get; }
        bool Checked { get; }

        int ValueAsInt32(int default_value);
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }

        void AddTextSetting(string id, string name, string description, TextBoxValidations validation, string default_value);
        void AddPasswordSetting(string id, string name, string description, string default_value = "");
        void AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked);
        void AddListSetting(string id, string name, string description, string default_value, IEnumerable<string> options);
    }

    public interface IConnectorActions
    {
        void RegsiterType<TAction, TProvider>(Func<TProvider> create) where TProvider : TAction;
    }

    public interface IConnector
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }

        void RegisterActions(IContext context, IConnectorActions actions);
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
        ActionResult CheckUserAuth(IContext context, ISettings connection_settings, Authorisation.ClientAuthorisation client_authorisation);
        bool Heartbeat(IContext context);
        bool InteractiveAuthorisationParameters(IContext context, ISettings connection_settings, Authorisation.InteractiveAuthorisationParameters authorisation_parameters);
        bool Load(IContext context);
        bool Unload(IContext context);
    }
}

namespace PriraTor.Connectors.Sdk.Service.Authorisation
{
    public enum InteractiveAuthorisationTypes
    {
        None,
        OAuth
    }

    public class ClientAuthorisation
    {
        public InteractiveAuthorisationTypes Type { get; set; }
    }

    public class InteractiveAuthorisationParameters
    {
        public InteractiveAuthorisationTypes Type { get; set; }
    }
}
