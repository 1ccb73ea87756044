/*
 * Prepares and records the opening of a form inside an existing database transaction. The origin
 * accessors, option and field checks serve the opening steps. NoDraftCaptured refuses to go on if
 * the opening sources changed since the snapshot. CaptureOpeningDraftAsync refreshes the opening
 * form draft, remembers the physical record ids it reports and binds the draft to the Pascal
 * execution state before requiring it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Creator;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class FormOpeningState
    {
        /// <summary>
        /// Each call asks the service again with the stored origin, and nothing is cached here. The
        /// Record variants below pass the same stored values.
        /// </summary>
        internal SourceCalendarOrigin OpeningSourceCalendar() => service.CurrentSourceCalendar(sourceCalendar);

        internal SourceGanttOrigin OpeningSourceGantt() => service.CurrentSourceGantt(sourceGantt);

        internal SourceResourcePlannerOrigin OpeningResourcePlanner() => service.CurrentResourcePlanner(sourceResourcePlanner);

        internal SourceCalendarOrigin RecordSourceCalendar() => service.CurrentSourceCalendar(sourceCalendar);

        internal SourceGanttOrigin RecordSourceGantt() => service.CurrentSourceGantt(sourceGantt);

        internal SourceResourcePlannerOrigin RecordResourcePlanner() => service.CurrentResourcePlanner(sourceResourcePlanner);

        /// <summary>
        /// An option is blocked only if it is unsupported and BlockedNativeOption also flags it for
        /// the prepared plan. A supported option is never blocked.
        /// </summary>
        internal bool IsBlockedOption(LegacyFieldOptionsDefinition option)
            => !option.Supported && BlockedNativeOption(prepared.Plan, option);

        /// <summary>
        /// A native editor field is editable without further checks. Any other field must match a
        /// form field by exact name and pass the numbering check on the plan's source table. With
        /// no match, the result is false.
        /// </summary>
        internal bool IsEditableField(LegacyFormLayoutField @field)
        {
            if (SourceRecordForms.NativeEditor(form, @field))
            {
                return true;
            }

            var formField = form.Fields.FirstOrDefault(f => f.Name == @field.Name);
            return formField != null && SourceRecordNumbering.SupportsField(form, prepared.Plan.SourceTable, formField);
        }

        internal bool NoDraftCaptured()
        {
            // The source check comes first, so a changed source raises a 409 even when no draft
            // exists.
            if (opening?.Snapshot != null && !OpeningSourcesUnchanged())
            {
                throw new ApiException(409, "form_open_reference_source", "Zmieniono źródła otwieranego formularza przed zatwierdzeniem.");
            }

            return documentDraft == null && openingFormDraft == null;
        }

        /// <summary>
        /// Both creation entry points pass the same arguments to RunOpeningAsync.
        /// </summary>
        internal Task<FormRecord> CreateInTransaction(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
            => RunOpeningAsync(token, c, tx, info)!;

        internal Task<FormRecord> CreateInNextTransaction(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
            => RunOpeningAsync(token, c, tx, info)!;

        internal async Task CaptureOpeningDraftAsync(
            DbConnection c,
            DbTransaction tx,
            ConnectionInfo info,
            PascalExecutionContext state,
            bool boundary,
            CancellationToken token)
        {
            // With no draft there is nothing to capture, and the last insert id is not read
            // either.
            if (openingFormDraft == null)
            {
                return;
            }

            if (boundary)
            {
                await using (var lastInsert = DatabaseSession.Command(c, tx, "SELECT LAST_INSERT_ID()"))
                {
                    // The value is read on the same connection and transaction, so it reflects
                    // that session's last insert.
                    openingLastInsertId = Convert.ToInt32(await lastInsert.ExecuteScalarAsync(token), System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            var physicalIds = new List<long>();
            openingFormDraft = await service.CaptureFormDraftAsync(
                openingFormDraft,
                c,
                tx,
                info,
                token,
                openingDraftIds,
                (_, _, physicalRecord) => physicalIds.Add(physicalRecord));
            // The ids reported during this capture replace the earlier list, so the next capture
            // starts from them.
            openingDraftIds = physicalIds;
            // The draft is bound to the state before RequireFormDraftAsync checks it against the
            // plan and license.
            openingFormDraft.Bind(state);
            await service.RequireFormDraftAsync(openingFormDraft, prepared.Plan, state, c, tx, info, license, token);
        }
    }
}
