/*
 * Holds a method body's data in public fields, such as locals, exception handlers, maximum stack,
 * offset and a soexk Flags value, and extends soeyf, whose constructor receives the name. Six
 * boolean properties each read or write one soexk mask inside Flags, so they all share that single
 * field. Setting one property never disturbs the bits of another mask. The constructor sets
 * MaxStack to 8, and every other field keeps its default until a caller assigns it.
 */
using ElviNia;
using ElviNia.Dto;
using DraroTec.ManagementEndpoint.Module;

internal sealed class MethodBodyInfo : soeyf
{
    /// <summary>
    /// Backing storage for every FlagBit property, so assigning Flags directly changes what all of
    /// them report at once.
    /// </summary>
    public soexk Flags;

    public soeyb[] Locals;

    public soeyd[] ExceptionHandlers;

    public int MaxStack;

    public long Offset;

    public object Context;

    public object State;

    public string Label;

    public bool IsEnabled;

    public bool IsLoaded;

    public string Description;

    internal soexo Owner;
    internal System.Reflection.MethodBase Method;

    public bool FlagBit5
    {
        get
        {
            // Reads true only when every bit of the fhpom mask is set, because the masked value
            // must equal the whole mask.
            return (Flags & soexk.fhpom) == soexk.fhpom;
        }
        set
        {
            // True maps to state 0, which ORs the mask in; false maps to state 1, which ANDs with
            // the complement and clears only those bits.
            int state;
            if (value)
            {
                state = 0;
            }
            else
            {
                state = 1;
            }
            if (state == 0)
            {
                Flags |= soexk.fhpom;
                return;
            }
            Flags &= ~soexk.fhpom;
        }
    }

    public bool FlagBit6
    {
        get
        {
            // Same set-or-clear pattern as FlagBit5, applied to the fhpon mask.
            return (Flags & soexk.fhpon) == soexk.fhpon;
        }
        set
        {
            int state;
            if (value)
            {
                state = 0;
            }
            else
            {
                state = 1;
            }
            if (state == 0)
            {
                Flags |= soexk.fhpon;
                return;
            }
            Flags &= ~soexk.fhpon;
        }
    }

    public bool FlagBit4
    {
        get
        {
            return (Flags & soexk.fhpol) == soexk.fhpol;
        }
        set
        {
            int state;
            if (value)
            {
                state = 0;
            }
            else
            {
                state = 1;
            }
            if (state == 0)
            {
                Flags |= soexk.fhpol;
                return;
            }
            Flags &= ~soexk.fhpol;
        }
    }

    public bool FlagBit8
    {
        get
        {
            return (Flags & soexk.fhpop) == soexk.fhpop;
        }
        set
        {
            int state;
            if (value)
            {
                state = 0;
            }
            else
            {
                state = 1;
            }
            if (state == 0)
            {
                Flags |= soexk.fhpop;
                return;
            }
            Flags &= ~soexk.fhpop;
        }
    }

    public bool FlagBit9
    {
        get
        {
            return (Flags & soexk.fhpoq) == soexk.fhpoq;
        }
        set
        {
            int state;
            if (value)
            {
                state = 0;
            }
            else
            {
                state = 1;
            }
            if (state == 0)
            {
                Flags |= soexk.fhpoq;
                return;
            }
            Flags &= ~soexk.fhpoq;
        }
    }

    public bool FlagBit7
    {
        get
        {
            return (Flags & soexk.fhpoo) == soexk.fhpoo;
        }
        set
        {
            int state;
            if (value)
            {
                state = 0;
            }
            else
            {
                state = 1;
            }
            if (state == 0)
            {
                Flags |= soexk.fhpoo;
                return;
            }
            Flags &= ~soexk.fhpoo;
        }
    }

    public MethodBodyInfo(string name) : base(name)
    {
        // This default of 8 stays in place until a caller assigns another value.
        MaxStack = 8;
    }
}
