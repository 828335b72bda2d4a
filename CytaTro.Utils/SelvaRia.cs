using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;

internal static class RandomNumberGeneratorExtensions {
    /// <summary>
    /// Returns a random number less than the specified maximum,
    /// and greater than or equal to a specified minimum.
    /// </summary>
    /// <param name="rng">Random number generator.</param>
    /// <param name="minValue">
    /// Inclusive lower bound of the random number returned.
    /// </param>
    /// <param name="maxValue">
    /// Exclusive upper bound of the random number returned.
    /// maxValue must be greater than or equal to minValue.
    /// </param>
    /// <returns>
    /// A 32-bit signed integer greater than or equal to minValue and less than
    /// maxValue; that is, the range of return values includes minValue but not
    /// maxValue. If minValue equals maxValue, minValue is returned.
    /// </returns>
    internal static int Next(this RandomNumberGenerator rng, int minValue, int maxValue) {
        // Reversed bounds throw; equal bounds return early, because a zero range would keep result
        // at minValue, so the loop below would never exit.
        if (minValue > maxValue) {
            throw owmmbh.owmmar(StringAssets.GetString(16614), StringAssets.GetString(17134));
        }
        if (maxValue == minValue) {
            return minValue;
        }
        var randomBuffer = new byte[4];
        int range = owmmhe.owmmar(maxValue - minValue);
        int result;
        do {
            owmmhf.owmmar(rng, randomBuffer, 0, 4);
            // The four bytes are combined big-endian: 0x80,0x00,0x00,0x00 gives 2147483648, about
            // 0.5 after scaling, so with minValue 10 and a range of 10 the result is 15.
            uint rand = ((uint) randomBuffer[0] << 24) |
                     ((uint) randomBuffer[1] << 16) |
                     ((uint) randomBuffer[2] << 8) |
                     randomBuffer[3];
            // normalized lies in [0, 1] and reaches exactly 1 only when all four bytes are 0xFF,
            // so the product can land on the upper bound. The loop condition retries those draws.
            double normalized = (double) rand / uint.MaxValue;
            result = unchecked(minValue + (int) (normalized * range));
        } while (result >= maxValue);
        return result;
    }
}

/// <summary>
/// Get string asset in package by ID.
/// </summary>
internal sealed class StringAssets {
    public StringAssets() {
    }

    private sealed class StringTable {
        private static readonly NameDecoder decodeName;

        /// <summary>
        /// Singleton for get string asset functions.
        /// </summary>
        public static readonly StringTable Instance;

        private Dictionary<int, string> strings;

        /// <summary>
        /// decodeName must be assigned before Instance, because the StringTable constructor calls
        /// it. A failure here makes every later access throw TypeInitializationException.
        /// </summary>
        static StringTable() {
            decodeName = new NameDecoder(DecodeResourceName);
            Instance = new StringTable();
        }

        private StringTable() {
            // Open the list of string assets from assembly.
            var stream = ussoi.uimek(GetType().GetTypeInfo().Assembly.GetManifestResourceStream(decodeName(0)));

            strings = new Dictionary<int, string>();
            long length = stream.Length;
            var reader = new BinaryReader(stream);
            // Length is read once, so the loop runs until the whole resource has been consumed.
            while (stream.Position < length) {
                // Add a string asset to the list.
                strings.Add(((int) stream.Position + 44) ^ 16414, reader.ReadString());
            }
        }

        /// <summary>
        /// Return string asset by ID.
        /// </summary>
        /// <param name="id">ID for string asset.</param>
        /// <returns>Native string.</returns>
        public string GetString(int id) {
            // An id that is not in the table throws KeyNotFoundException.
            return strings[id];
        }
    }

    public static string GetString(int id) {
        return StringTable.Instance.GetString(id);
    }

    /// <summary>
    /// Decrypt UTF-16 encoded internal name asset.
    /// </summary>
    /// <param name="key">Key for the encrypted internal name.</param>
    /// <returns>Native internal name.</returns>
    public static string DecodeResourceName(int key) {
        char[] importedName = "ÓÌÏÿ".ToCharArray();
        int importedNameLength = importedName.Length;
        while (--importedNameLength >= 0) {
            // Each char is XORed with 154 ^ key, so applying the same key twice gives back the
            // input.
            importedName[importedNameLength] = (char) (importedName[importedNameLength] ^ 154 ^ key);
        }
        return new string(importedName);
    }

    private delegate string NameDecoder(int key);
}

/// <summary>
/// Call member by signature.
/// </summary>
internal class DelegateBinder {
    private static ModuleHandle module;

    static DelegateBinder() {
        // Every token below is resolved against this assembly's manifest module, so callers must
        // pass tokens from that module.
        module = typeof(DelegateBinder).Assembly.ManifestModule.ModuleHandle;
    }

    /// <summary>
    /// Assigns value to field.
    /// </summary>
    /// <param name="typeToken">Type containing field metadata.</param>
    /// <param name="methodToken">Method handle.</param>
    /// <param name="fieldToken">Field handle.</param>
    public static void BindMethod(int typeToken, int methodToken, int fieldToken) {
        // Callers pass tokens already XORed with these constants. Type, method and field tokens
        // each use their own constant.
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ 1192366273);
        RuntimeMethodHandle methodHandle = module.ResolveMethodHandle(methodToken ^ 1978343868);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ 1602488096));
        Type type = Type.GetTypeFromHandle(typeHandle);
        MethodInfo method = (MethodInfo) MethodBase.GetMethodFromHandle(methodHandle);
        SetMethodDelegate(field, type, method);
    }

    /// <summary>
    /// Assigns value to field.
    /// </summary>
    /// <param name="typeToken">Type containing field metadata.</param>
    /// <param name="methodToken">Method handle.</param>
    /// <param name="declaringTypeToken">Method type handle.</param>
    /// <param name="fieldToken">Field handle.</param>
    public static void BindMethodInType(int typeToken, int methodToken, int declaringTypeToken, int fieldToken) {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ 1192366273);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ 1602488096));
        Type type = Type.GetTypeFromHandle(typeHandle);
        // Passing the declaring type handle lets GetMethodFromHandle resolve methods declared on
        // generic types, which the single-handle overload rejects.
        MethodInfo method = (MethodInfo) MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(methodToken ^ 1978343868), module.ResolveTypeHandle(declaringTypeToken ^ 1192366273));
        SetMethodDelegate(field, type, method);
    }

    /// <summary>
    /// Creates instance of reference type.
    /// </summary>
    /// <param name="typeToken">Type containing constructor metadata.</param>
    /// <param name="constructorToken">Method handle.</param>
    /// <param name="fieldToken">Field handle.</param>
    public static void BindConstructor(int typeToken, int constructorToken, int fieldToken) {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ 1192366273);
        // Constructor tokens use a different XOR constant from method tokens.
        RuntimeMethodHandle constructorHandle = module.ResolveMethodHandle(constructorToken ^ 1238007107);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ 1602488096));
        Type type = Type.GetTypeFromHandle(typeHandle);
        ConstructorInfo constructor =
            (ConstructorInfo) MethodBase.GetMethodFromHandle(constructorHandle);
        SetConstructorDelegate(field, type, constructor);
    }

    /// <summary>
    /// Creates instance of reference type.
    /// </summary>
    /// <param name="typeToken">Type containing constructor metadata.</param>
    /// <param name="constructorToken">Method handle.</param>
    /// <param name="declaringTypeToken">Method type handle.</param>
    /// <param name="fieldToken">Field handle.</param>
    public static void BindConstructorInType(int typeToken, int constructorToken, int declaringTypeToken, int fieldToken) {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ 1192366273);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ 1602488096));
        Type type = Type.GetTypeFromHandle(typeHandle);
        ConstructorInfo constructor = (ConstructorInfo) MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(constructorToken ^ 1238007107), module.ResolveTypeHandle(declaringTypeToken ^ 1192366273));
        SetConstructorDelegate(field, type, constructor);
    }

    /// <summary>
    /// Assigns value to field.
    /// </summary>
    /// <param name="field">Field metadata.</param>
    /// <param name="delegateType">Type containing field metadata.</param>
    /// <param name="method">Method metadata.</param>
    private static void SetMethodDelegate(FieldInfo field, Type delegateType, MethodInfo method)
    {
        int kind = method.IsStatic ? 0 : 1;

        // Static methods need no receiver, so they bind directly to the field's delegate type.
        if (kind == 0)
        {
            field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
            return;
        }

        ParameterInfo[] parameters = method.GetParameters();
        int count = parameters.Length + 1;
        Type[] argumentTypes = new Type[count];
        // Argument 0 is the receiver. For value types it is passed by reference, so the call acts
        // on the caller's instance and not on a copy.
        argumentTypes[0] = method.DeclaringType.IsValueType ? method.DeclaringType.MakeByRefType() : typeof(Object);

        for (int i = 1; i < count; i++)
        {
            argumentTypes[i] = parameters[i - 1].ParameterType;
        }

        // With skipVisibility set to true, the dynamic method can call members that are not
        // public.
        DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, method.ReturnType, argumentTypes, delegateType, true);
        ILGenerator generator = dynamicMethod.GetILGenerator();
        generator.Emit(OpCodes.Ldarg_0);
        EmitLoadArguments(generator, 1, count);
        // Internal fields get virtual dispatch through callvirt. All other fields get a
        // non-virtual call.
        generator.Emit(field.IsAssembly ? OpCodes.Callvirt : OpCodes.Call, method);
        generator.Emit(OpCodes.Ret);
        Delegate result = dynamicMethod.CreateDelegate(delegateType);
        field.SetValue(null, result);
    }

    /// <summary>
    /// Assigns value to field.
    /// </summary>
    /// <param name="field">Field metadata.</param>
    /// <param name="delegateType">Type containing field metadata.</param>
    /// <param name="constructor">Constructor metadata.</param>
    private static void SetConstructorDelegate(FieldInfo field, Type delegateType, ConstructorInfo constructor) {
        ParameterInfo[] parameters = constructor.GetParameters();
        // Parameter count.
        int count = parameters.Length;
        Type[] argumentTypes = new Type[count];
        for (int i = 0; i < count; i++) {
            argumentTypes[i] = parameters[i].ParameterType;
        }
        var dynamicMethod = new DynamicMethod(string.Empty, constructor.DeclaringType, argumentTypes, delegateType,
            true);
        ILGenerator generator = dynamicMethod.GetILGenerator();
        // Constructors have no receiver, so arguments are loaded from index 0 and newobj leaves
        // the new instance to return.
        EmitLoadArguments(generator, 0, count);
        generator.Emit(OpCodes.Newobj, constructor);
        generator.Emit(OpCodes.Ret);
        Delegate result = dynamicMethod.CreateDelegate(delegateType);
        field.SetValue(null, result);
    }

    /// <summary>
    /// Emits IL code that loads arguments passed.
    /// </summary>
    /// <param name="generator">IL generator.</param>
    /// <param name="start">Start argument index.</param>
    /// <param name="end">End argument index.</param>
    private static void EmitLoadArguments(ILGenerator generator, int start, int end) {
        // Loads arguments start through end - 1. Indices 0 to 3 use the short opcodes, and
        // continue skips the general emit below.
        for (int i = start; i < end; i++) {
            switch (i) {
                case 0: {
                    generator.Emit(OpCodes.Ldarg_0);
                    continue;
                }

                case 1: {
                    generator.Emit(OpCodes.Ldarg_1);
                    continue;
                }

                case 2: {
                    generator.Emit(OpCodes.Ldarg_2);
                    continue;
                }

                case 3: {
                    generator.Emit(OpCodes.Ldarg_3);
                    continue;
                }
            }

            generator.Emit(OpCodes.Ldarg_S, i);
        }
    }
}
