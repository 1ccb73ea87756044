/*
 * Turns script-hook messages into API errors and sorts API errors into groups. HookRejected
 * filters a batch of PascalMessage items and builds one 422 "hook_rejected" exception, marked as a
 * user notice only when every remaining error is a notice. IsExpected and IsValidation only read
 * an existing ApiException's flags, status and code, so they can be called in any order. The class
 * holds no state.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

internal static class ApiUserMessages
{
    /// <summary>
    /// Both branches return status 422 with code "hook_rejected"; only the text, IsUserNotice and
    /// PascalNotices differ, depending on which messages survive filtering.
    /// </summary>
    internal static ApiException HookRejected(IEnumerable<PascalMessage> messages, string fallback)
    {
        // Messages marked DeveloperOnly, and messages whose text is null, empty or whitespace, are
        // dropped first, so neither kind reaches the text or the notice decision. If none survive,
        // UserText gets an empty set, and the fallback argument is passed for that case.
        var clean = messages.Where(message => !message.DeveloperOnly && !string.IsNullOrWhiteSpace(message.Text)).ToArray();
        // A notice is an error-kind message with Notice set; messages of other kinds never count
        // here, even if their Notice flag is set.
        var notices = clean.Where(message => message is { Kind: "error", Notice: true }).ToArray();
        // One error without the Notice flag is enough to block the notice form for the whole
        // batch.
        var blocking = clean.Any(message => message.Kind == "error" && !message.Notice);
        // For example, with messages [error+notice "A", warning "B", developer-only error "C"], C
        // is dropped, notices = [A] and blocking is false, so a user notice is built from A alone
        // and B's text is left out. If B were a non-notice error, blocking would be true and the
        // plain exception would carry text built from A and B together.
        return notices.Length > 0 && !blocking
            ? new ApiException(422, "hook_rejected", PascalMessage.UserText(notices, fallback)) { IsUserNotice = true, PascalNotices = notices }
            : new ApiException(422, "hook_rejected", PascalMessage.UserText(clean, fallback));
    }

    /// <summary>
    /// Returns true for errors that carry the user-notice flag, that
    /// RememberedCredentials.IsUnavailable accepts, or whose code appears in one of the lists
    /// below; any other ApiException returns false.
    /// </summary>
    internal static bool IsExpected(ApiException error)
    {
        // The clauses are joined by short-circuit ||, so IsUnavailable runs only when IsUserNotice
        // is false. The grouped patterns must match both StatusCode and Code, so "update_busy"
        // with status 500 matches none of them. The long final list tests Code alone and matches
        // at any status. A code that is missing from every list is not expected, so a new error
        // code has to be added here to be treated that way. Two separate clauses test status 409;
        // a code may go into either one.
        return error.IsUserNotice || RememberedCredentials.IsUnavailable(error)
               || error is { StatusCode: 404, Code: "child_record_missing" or "child_print_empty" or "backup_progress_missing" or "form_native_record_missing" or "navigation_item_missing" }
               || error is { StatusCode: 409, Code: "desktop_not_ready" or "update_busy" or "update_other_windows" or "update_interrupted" or "machine_update_setup_required" or "program_update_setup_required" }
               || error is { StatusCode: 422, Code: "update_version_unavailable" or "update_installer_unavailable" or "update_setup_not_ready" or "update_activation_unavailable" }
               || error is { StatusCode: 409, Code: "list_action_missing" or "list_row_selection_unavailable" or "form_open_reference_conflict" or "form_native_identity_changed" or "child_context_source_changed" or "form_native_source_changed" or "child_context_rows_changed" or "source_draft_child_changed" or "form_selection_changed" or "field_bindings_changed" or "child_relation_changed" or "form_save_schema_changed" or "button_selection_changed" or "child_initialize_changed" or "form_variant_changed" or "field_action_changed" or "child_source_changed" or "invoice_rows_changed" or "field_options_changed" or "child_context_changed" or "xml_button_changed" or "child_inline_source_changed" or "creator_schema_conflict" or "cart_changed" }
               || error is { StatusCode: 429, Code: "form_session_limit" or "form_open_limit" or "form_modal_limit" or "list_input_limit" or "form_confirmation_limit" or "form_selection_limit" or "list_dialog_limit" or "source_hint_limit" or "child_context_dialog_limit" or "global_search_windows" or "invoice_draft_limit" or "source_selection_limit" } || error.Code is "database_exists" or "database_profile_changed" or "database_connection_changed" or "database_creation_target_required" or "database_not_found" or "database_empty" or "database_password_missing" or "database_access_denied" or "database_permission_denied" or "database_password_expired" or "database_host_denied" or "database_host_blocked" or "database_connection_limit" or "database_auth_method" or "database_tls_required" or "database_tls_unavailable" or "database_tls_failed" or "database_handshake_failed" or "database_host_not_found" or "database_connection_refused" or "database_connection_timeout" or "database_network_unreachable" or "database_network_blocked" or "database_connection_interrupted" or "database_server_unavailable" or "database_unavailable" or "mssql_driver_missing" or "sqlite_file_missing" or "sqlite_file_access_denied" or "sqlite_file_busy" or "sqlite_file_invalid" or "sqlite_file_open_failed" or "sqlite_file_required" or "invalid_connection" or "invalid_profile" or "invalid_host" or "invalid_port" or "invalid_database" or "invalid_username" or "invalid_password" or "invalid_ssl" or "invalid_protocol" or "invalid_caption" or "sqlite_path" or "sqlite_password" or "test_confirmation_required" or "test_database_name" or "local_database_required" or "migration_target_name" or "migration_target_path" or "migration_password" or "legacy_profile_read_only" or "profile_not_found" or "saved_password_scope_changed" or "password_verification_required" or "saved_password_missing" or "login_failed" or "login_branch_required" or "invalid_login_request" or "login_connection_changed" or "automatic_login_unavailable" or "password_expired" or "not_connected" or "license_required" or "license_expired" or "license_read_only" or "license_profiles_limit" or "license_remote_database" or "serial_invalid" or "serial_program_mismatch" or "program_changed" or "database_read_only" or "form_read_only" or "form_read_forbidden" or "form_login_required" or "application_write_role" or "source_fiscal_already_printed" or "source_fiscal_scope" or "source_fiscal_busy" or "source_fiscal_document" or "source_fiscal_changed" or "source_fiscal_unconfirmed" or "source_fiscal_payment" or "source_fiscal_buyer" or "source_fiscal_total" or "source_fiscal_amount" or "source_fiscal_lines" or "source_fiscal_nip" or "source_fiscal_date" or "source_fiscal_protocol" or "source_fiscal_receipt" or "source_fiscal_settings" or "source_fiscal_printer_changed" or "source_fiscal_pending_sale" or "fiscal_quantity" or "fiscal_vat" or "fiscal_attention" or "novitus_sale_text" or "novitus_training_mode" or "novitus_not_ready" or "novitus_busy" or "thermal_busy" or "thermal_training_mode" or "thermal_not_ready" or "thermal_currency" or "thermal_response" or "thermal_timeout" or "thermal_command" or "thermal_checksum" or "posnet_non_fiscal_receipt" or "posnet_not_ready" or "posnet_busy" or "posnet_currency" or "elzab_idle_confirmation" or "elzab_sale_cancelled" or "elzab_training_mode" or "elzab_not_ready" or "elzab_busy" or "elzab_daily_report" or "elzab_code_page" or "workspace_login_required" or "workspace_session_changed" or "workspace_navigation_unavailable" or "database_validation" or "database_command_timeout" or "database_lock_timeout" or "data_template_name_exists" or "profiles_limit" or "child_parent_unsaved" or "object_open_parent_unsaved" or "planner_parent_unsaved" or "planner_defaults_invalid" or "userslist_duplicate" or "userslist_conflict" or "userslist_user" or "userslist_text" or "userslist_length" or "userslist_limit" or "userslist_readonly" or "field_picker_row" or "field_picker_limit" or "field_picker_changed" or "object_list_changed" or "thread_status_expired" or "thread_status_waiters" or "form_hidden" or "nbp_currency" or "nbp_period" or "nbp_page" or "nbp_range_limit" or "nbp_unavailable" or "nbp_context_changed" or "pascal_file_missing" or "database_reconnecting" or "thread_window_expired" or "thread_window_scope" or "thread_window_login" or "thread_window_limit" or "thread_status_login" or "form_session_expired" or "form_session_scope" or "form_session_required" or "form_open_scope" or "invoice_child_session" or "form_modal_not_closed" or "form_modal_pending" or "form_modal_interrupted" or "form_modal_expired" or "form_confirmation_changed" or "list_delete_confirmation" or "list_dialog_expired" or "list_dialog_scope" or "list_form_scope" or "list_input_expired" or "list_input_profile_changed" or "list_print_permissions_changed" or "list_source_changed" or "list_selection_changed" or "record_changed" or "additional_fields_changed" or "settings_record_missing" or "list_initialization_scope" or "list_dialog_records_changed" or "list_assignment_changed" or "list_delete_source_changed" or "list_print_source_changed" or "list_print_rows_changed" or "form_open_expired" or "form_primary_key_changed" or "print_definition_changed" or "attachment_editor_expired" or "attachment_owner_unsaved" or "global_shortcut_changed" or "calendar_record_changed" or "calendar_record_missing" or "gantt_record_changed" or "gantt_record_missing" or "creator_session" or "plugin_install_session" or "reference_currency_session_changed" or "ui_activity_session" or "application_login_required" or "application_role_changed" or "application_user_inactive" or "application_export_forbidden" or "application_import_forbidden" or "application_print_forbidden" or "bookmark_restricted" or "license_seat_limit" or "license_session_busy" or "license_session_ended" or "program_selection_required" or "program_database_connected" or "program_assigned" or "program_table_restricted" or "module_access_denied" or "module_access_export" or "form_program_forbidden" or "form_program_restriction" or "table_read_forbidden" or "global_shortcut_denied" or "navigation_group" or "form_disabled" or "form_locked" or "form_save_disabled" or "form_action_disabled" or "form_print_disabled" or "child_form_disabled" or "inline_disabled" or "list_duplicate_disabled" or "list_print_disabled" or "print_template_denied" or "list_print_template_denied" or "object_print_unsaved" or "list_selection_invalid" or "list_print_selection" or "list_row_selection_invalid" or "navigation_login_required" or "navigation_counter_session" or "settings_login_required" or "settings_admin_required";
    }

    /// <summary>
    /// Takes either the explicit validation flag or the presence of field errors.
    /// </summary>
    internal static bool IsValidation(ApiException error)
    {
        // The test is for null only, so a FieldErrors value that is present but empty still counts
        // as validation.
        return error.IsValidation || error.FieldErrors is not null;
    }
}
