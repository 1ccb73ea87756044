/*
 * Declares two small internal enums, one naming column plugins and one naming source-form reminder
 * kinds.
 */
namespace RalroRen.Web.Forms;

internal enum ColumnPlugin { Duplicates, Phone, Replace, Warehouse, Test }
internal enum SourceFormReminder { Contact, HrProject }
