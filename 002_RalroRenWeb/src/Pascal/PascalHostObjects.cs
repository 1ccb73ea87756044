/*
 * Exposes a caught .NET exception to Pascal code as a read-only object with two string properties,
 * Message and ClassName. The object is usable until Release is called, after which both Failure
 * and GetMember throw an exception_scope runtime error. Contract declares these members for lookup
 * by name, ignoring case. Writes, invocations and index access are all refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalroRen.Web.Pascal
{
    internal sealed class PascalExceptionObject : IPascalHostObject
    {
        private Exception _failure;
        /// <summary>
        /// Starts true and only Release clears it, which ends access to the wrapped exception.
        /// </summary>
        private bool _active = true;
        internal static PascalHostObjectSignature Contract { get; } = new(new
            Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["Message"] = new("string",0,0,true,false,false),
            ["ClassName"] = new("string",0,0,true,false,false)
        });
        public PascalExceptionObject(Exception failure) => _failure = failure;
        internal Exception Failure => _active ? _failure
            : throw new PascalRuntimeException(new PascalDiagnostic("exception_scope",
                "Zakończył się zakres handlera wyjątku Pascal."));
        public string PascalType => "Exception";
        internal void Release()
        { _active = false; }
        public object? GetMember(string name)
        {
            if (!_active) throw new PascalRuntimeException(new
                PascalDiagnostic("exception_scope","Zakończył się zakres handlera wyjątku Pascal."));
            // A runtime exception that wraps an inner one reports the inner exception: a
            // PascalRuntimeException wrapping an InvalidOperationException gives the ClassName
            // "InvalidOperationException".
            var failure = _failure is PascalRuntimeException { InnerException: { } inner } ? inner : _failure;
            if (name.Equals("ClassName",StringComparison.OrdinalIgnoreCase))
                return failure is PascalRaisedException ? "Exception" : failure.GetType().Name;
            if (name.Equals("Message",StringComparison.OrdinalIgnoreCase))
                return failure is PascalRuntimeException normalizedFailure
                    ? normalizedFailure.Diagnostics.First().Message
                    : failure.Message;
            throw new PascalRuntimeException(new PascalDiagnostic("unsupported_object",
                "Wyjątek nie udostępnia wskazanej właściwości."));
        }
        /// <summary>
        /// Every write, call and index operation throws the same host_member_readonly error.
        /// </summary>
        public void SetMember(string name, object? value) => throw ReadOnly();
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw ReadOnly();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw ReadOnly();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw ReadOnly();
        private static PascalRuntimeException ReadOnly() => new(new PascalDiagnostic("host_member_readonly",
            "Powiązanie wyjątku Pascal jest tylko do odczytu."));
    }
    /// <summary>Wyjątek zgłaszany przez Pascal.</summary>
    internal sealed class PascalRaisedException(string message) : Exception(message);
}
