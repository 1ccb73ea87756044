/*
 * Converts a parsed program graph into flat, array-based records that can be stored and read back,
 * and rebuilds the graph from them. From projects every unit of the root program's graph through
 * SaveUnit and records which unit is the root. Restore validates the saved shape, builds a fresh
 * PascalSourceGraph and restores each unit through RestoreUnit. It links every unit to that graph
 * and then seals the graph, so the restored root carries the whole graph.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RalroRen.Web.Pascal
{
    /// <summary>
    /// Projection of unit/routine trees for exact syntax cache sections.
    /// </summary>
    internal sealed record PascalDiskSyntax(PascalDiskUnit[] Units, int Root,
        Dictionary<string, string> Hashes, Dictionary<string, bool> Candidates, long Bytes)
    {
        /// <summary>
        /// Root stores the position of the given program within its graph's unit list, so Restore
        /// can point graph.Root back at the matching restored unit.
        /// </summary>
        internal static PascalDiskSyntax From(ParsedProgram program,
            Dictionary<string, string> hashes, Dictionary<string, bool> candidates, long bytes)
            => new(program.Graph.Units.Select(SaveUnit).ToArray(),
                program.Graph.Units.IndexOf(program), hashes, candidates, bytes);
        internal static PascalDiskUnit SaveUnit(ParsedProgram unit)
            => new(unit.UnitName, unit.Globals.Values.ToArray(), unit.Types.Values.ToArray(),
                unit.Imports.ToArray(), unit.Diagnostics.ToArray(),
                unit.Routines.Values.Select(r => new PascalDiskRoutine(r.At, r.Name, r.ReturnType,
                    r.Parameters.ToArray(), r.Locals.ToArray(), r.Types.Values.ToArray(),
                    r.Constants.Values.ToArray(), r.Diagnostics.ToArray(), r.Body)).ToArray());
        internal ParsedProgram Restore()
        {
            // Rejects saved data with no units, more than 64 units, or a Root outside the unit
            // array, and reports it as a JSON error; with 3 units, only Root values 0 to 2 pass.
            if (Units.Length is < 1 or > 64 || Root < 0 || Root >= Units.Length) throw new
               System.Text.Json.JsonException();
            // Hashes are copied into a new case-insensitive dictionary and wrapped read-only; keys
            // that differ only in letter case make the Dictionary constructor throw.
            var graph = new PascalSourceGraph { SourceHashes = new ReadOnlyDictionary<string, string>(new Dictionary<string,
                string>(Hashes, StringComparer.OrdinalIgnoreCase)) };
            // Units are appended in their saved order, so the saved Root index still selects the
            // same unit, and each one gets its Graph link before it is added.
            foreach (var saved in Units) { var unit = RestoreUnit(saved); unit.Graph = graph; graph.Units.Add(unit); }
            // Seal runs only after every unit has been added and Root has been set.
            graph.Root = graph.Units[Root]; graph.Seal(); return graph.Root;
        }
        internal static ParsedProgram RestoreUnit(PascalDiskUnit saved)
        {
            var u = new ParsedProgram { UnitName = saved.Name };
            foreach (var g in saved.Globals) u.Globals.Add(g.Identifier, g);
            foreach (var t in saved.Types) u.Types.Add(t.Identifier, t);
            u.Imports.AddRange(saved.Imports); u.Diagnostics.AddRange(saved.Diagnostics);
            foreach (var saved_routine in saved.Routines) {
                // Each rebuilt routine points back to its owning unit and receives its own list
                // copy of the saved parameters.
                var routine = new Routine(saved_routine.At, saved_routine.Name, saved_routine.ReturnType,
                    saved_routine.Parameters.ToList()) { Unit = u, Body = saved_routine.Body };
                routine.Locals.AddRange(saved_routine.Locals);
                routine.Diagnostics.AddRange(saved_routine.Diagnostics);
                foreach (var t in saved_routine.Types) routine.Types.Add(t.Identifier, t);
                foreach (var c in saved_routine.Constants) routine.Constants.Add(c.Identifier, c);
                u.Routines.Add(routine.Name, routine);
            }
            return u;
        }
    }
    internal sealed record PascalDiskUnit(string Name, Variable[] Globals, SourceTypeDeclaration[] Types,
        SourceImport[] Imports, PascalDiagnostic[] Diagnostics, PascalDiskRoutine[] Routines);
    internal sealed record PascalDiskRoutine(Token At, string Name, string ReturnType, Variable[] Parameters,
        Variable[] Locals, SourceTypeDeclaration[] Types, SourceConstantDeclaration[] Constants,
        PascalDiagnostic[] Diagnostics, Statement Body);
}
