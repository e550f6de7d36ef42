// Stand-in for Lextm.SharpSnmpLib.Pipeline (SharpSnmpLib.Engine): the agent-side pieces the simulator classes build on.
using System;
using System.Diagnostics;

namespace Lextm.SharpSnmpLib.Pipeline
{
    /// <summary>The request/response context an agent pipeline hands to its handlers.</summary>
    public interface ISnmpContext
    {
        bool TooBig { get; }
        void SendResponse();
        void HandleAuthenticationFailure();
        void CopyRequest(ErrorCode status, int index);
        void GenerateTooBig();
        bool HandleMembership();
        void GenerateResponse(System.Collections.Generic.IList<Variable> variables);
    }

    /// <summary>A scalar object of an agent's object store.</summary>
    public abstract class ScalarObject
    {
        protected ScalarObject(ObjectIdentifier id)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        protected ScalarObject(string dots) : this(new ObjectIdentifier(dots)) { }

        public ObjectIdentifier Id { get; }
        public abstract ISnmpData Data { get; set; }
        public Variable Variable => new Variable(Id, Data);
        public bool Matches(ObjectIdentifier id) => Id == id;
    }

    /// <summary>The agent's snmpEngine group: boots/time and the usmStatsUnknownEngineIDs counter.</summary>
    public sealed class EngineGroup
    {
        private static readonly ObjectIdentifier UnknownEngineIdOid = new ObjectIdentifier("1.3.6.1.6.3.15.1.1.4.0");
        private readonly Stopwatch _started = Stopwatch.StartNew();
        private uint _unknownEngineIds;

        public EngineGroup() { }

        /// <summary>Engine boots and the seconds since the engine started.</summary>
        public int[] EngineTimeData => new[] { 1, (int)_started.Elapsed.TotalSeconds };

        public Variable UnknownEngineId => new Variable(UnknownEngineIdOid, new Counter32(unchecked(++_unknownEngineIds)));
    }

    public sealed class AccessFailureException : Exception
    {
        public AccessFailureException() : base("access failure") { }
    }
}
