// Stand-in for MonoMod.Cil: an IL context and cursor over a Mono.Cecil instruction list; the stand-ins never rewrite real IL.
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public enum SearchTarget { None, Next, Prev }

    public class ILLabel
    {
        public Instruction Target;
        public ILContext Context;
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method { get; }
        public MethodBody Body => Method?.Body;
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method?.Body?.Instructions ?? empty;
        public ILProcessor IL => Method?.Body?.GetILProcessor();
        public ModuleDefinition Module => Method?.Module;
        static readonly Mono.Collections.Generic.Collection<Instruction> empty = new Mono.Collections.Generic.Collection<Instruction>();

        public ILContext(MethodDefinition method)
        {
            Method = method;
        }

        public void Invoke(Manipulator manip) => manip?.Invoke(this);

        public ILLabel DefineLabel() => new ILLabel { Context = this };

        public ILLabel DefineLabel(Instruction target) => new ILLabel { Context = this, Target = target };

        public override string ToString() => Method?.FullName ?? "(no method)";
    }

    public class ILCursor
    {
        public ILContext Context { get; }
        public int Index { get; set; }
        public MoveType MoveType = MoveType.Before;
        public SearchTarget SearchTarget { get; set; }
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Context.Instrs;
        public Instruction Next
        {
            get => Index < Instrs.Count ? Instrs[Index] : null;
            set => Index = value == null ? Instrs.Count : Instrs.IndexOf(value);
        }
        public Instruction Prev => Index > 0 && Index - 1 < Instrs.Count ? Instrs[Index - 1] : null;
        public Instruction Previous => Prev;
        public MethodBody Body => Context.Body;
        public MethodDefinition Method => Context.Method;
        public ModuleDefinition Module => Context.Module;

        public ILCursor(ILContext context)
        {
            Context = context;
        }

        public ILCursor(ILCursor other)
        {
            Context = other.Context;
            Index = other.Index;
        }

        public ILCursor Goto(int index, MoveType moveType = MoveType.Before, bool setTarget = false)
        {
            Index = Math.Max(0, Math.Min(index, Instrs.Count));
            if (moveType == MoveType.After && Index < Instrs.Count) Index++;
            return this;
        }

        public ILCursor Goto(Instruction insn, MoveType moveType = MoveType.Before, bool setTarget = false) => Goto(Instrs.IndexOf(insn), moveType, setTarget);

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var list = Instrs;
            int start = SearchTarget == SearchTarget.Next ? Index + 1 : Index;
            for (int i = start; i + predicates.Length <= list.Count; i++)
            {
                bool ok = true;
                for (int j = 0; j < predicates.Length && ok; j++) ok = predicates[j](list[i + j]);
                if (!ok) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                SearchTarget = SearchTarget.None;
                return true;
            }
            return false;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var list = Instrs;
            for (int i = Math.Min(Index - 1, list.Count - predicates.Length); i >= 0; i--)
            {
                bool ok = true;
                for (int j = 0; j < predicates.Length && ok; j++) ok = predicates[j](list[i + j]);
                if (!ok) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                return true;
            }
            return false;
        }

        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates) => TryGotoPrev(MoveType.Before, predicates);

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (!TryGotoNext(moveType, predicates)) throw new KeyNotFoundException("ILCursor: no match in " + Context);
            return this;
        }

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);

        public ILCursor GotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            if (!TryGotoPrev(moveType, predicates)) throw new KeyNotFoundException("ILCursor: no match in " + Context);
            return this;
        }

        public ILCursor GotoPrev(params Func<Instruction, bool>[] predicates) => GotoPrev(MoveType.Before, predicates);

        ILCursor Insert(Instruction insn)
        {
            if (Context.Method?.Body == null) return this;
            Instrs.Insert(Index, insn);
            Index++;
            return this;
        }

        public ILCursor Emit(OpCode opcode) => Insert(Instruction.Create(OpCodes.Nop).With(opcode, null));
        public ILCursor Emit(OpCode opcode, object operand) => Insert(Instruction.Create(OpCodes.Nop).With(opcode, operand));
        public ILCursor Emit(OpCode opcode, int operand) => Emit(opcode, (object)operand);
        public ILCursor Emit(OpCode opcode, float operand) => Emit(opcode, (object)operand);
        public ILCursor Emit(OpCode opcode, string operand) => Emit(opcode, (object)operand);
        public ILCursor Emit(OpCode opcode, ILLabel label) => Emit(opcode, (object)label);
        public ILCursor Emit(OpCode opcode, System.Reflection.MethodBase method) => Emit(opcode, (object)method);
        public ILCursor Emit(OpCode opcode, System.Reflection.FieldInfo field) => Emit(opcode, (object)field);
        public ILCursor Emit(OpCode opcode, Type type) => Emit(opcode, (object)type);
        public ILCursor Emit<T>(OpCode opcode, string memberName) => Emit(opcode, (object)(typeof(T).FullName + "::" + memberName));

        public int EmitDelegate<T>(T cb) where T : Delegate
        {
            Emit(OpCodes.Call, (object)cb.Method);
            return Index;
        }

        public ILCursor Remove()
        {
            if (Index < Instrs.Count) Instrs.RemoveAt(Index);
            return this;
        }

        public ILCursor RemoveRange(int count)
        {
            while (count-- > 0) Remove();
            return this;
        }

        public ILLabel MarkLabel()
        {
            var label = Context.DefineLabel(Next);
            return label;
        }

        public ILCursor MarkLabel(ILLabel label)
        {
            label.Target = Next;
            return this;
        }

        public ILLabel DefineLabel() => Context.DefineLabel();
    }

    static class InstructionExtensions
    {
        public static Instruction With(this Instruction insn, OpCode opcode, object operand)
        {
            insn.OpCode = opcode;
            insn.Operand = operand;
            return insn;
        }
    }
}
