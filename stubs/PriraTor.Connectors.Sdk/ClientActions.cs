/*
 * Stand-in for the host application's SDK: the desktop (Client) actions a connector can provide.
 */
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    public interface IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings action_settings);
    }

    public interface IJobImportDocument : IActionProvider
    {
        ActionResult ImportDocument(IContext context, ISettings connection_settings, ISettings import_document_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobImportDocuments : IActionProvider
    {
        ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IRoutingImportDocuments : IActionProvider
    {
        ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobOutputDocument : IActionProvider
    {
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IUploadDocument : IActionProvider
    {
        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSetDefinition upload_field_set);
        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet current_field_set, Upload.ICustomFields custom_fields);
        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet current_field_set, string field_name, ref string field_value);
        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, Upload.IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public enum ValueRequiredTypes
    {
        Optional,
        Required
    }

    public interface IField
    {
        string Value { get; }
    }

    public interface IFieldSet
    {
        IReadOnlyDictionary<string, IField> Fields { get; }
    }

    public interface IFieldSetDefinition
    {
        string[] AvailableFieldTypes { get; set; }
        bool AllowArbitraryFieldNameEntry { get; set; }

        void AddField(string name, string default_value, bool is_static, string[] field_types, string field_type, int min_length, int max_length, ValueRequiredTypes value_required, bool can_browse);
    }

    public interface ICustomFields
    {
    }
}
