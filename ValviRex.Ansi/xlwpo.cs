using System;
using System.Reflection;
using System.Reflection.Emit;

internal class xlwpo
{
    private const int TypeKey = 1169945194;
    private const int MethodKey = 846764624;
    private const int ConstructorKey = 2122682684;
    private const int FieldKey = 1927878339;

    static xlwpo()
    {
        module = typeof(xlwpo).Assembly.ManifestModule.ModuleHandle;
    }

    public static void tqusn(int typeToken, int methodToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeKey);
        RuntimeMethodHandle methodHandle = module.ResolveMethodHandle(methodToken ^ MethodKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        MethodInfo method = (MethodInfo)MethodBase.GetMethodFromHandle(methodHandle);
        CreateMethodProxy(field, delegateType, method);
    }

    public static void tquso(int typeToken, int methodToken, int declaringTypeToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        MethodInfo method = (MethodInfo)MethodBase.GetMethodFromHandle(
            module.ResolveMethodHandle(methodToken ^ MethodKey),
            module.ResolveTypeHandle(declaringTypeToken ^ TypeKey));
        CreateMethodProxy(field, delegateType, method);
    }

    public static void tqusp(int typeToken, int constructorToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeKey);
        RuntimeMethodHandle constructorHandle = module.ResolveMethodHandle(constructorToken ^ ConstructorKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        ConstructorInfo constructor = (ConstructorInfo)MethodBase.GetMethodFromHandle(constructorHandle);
        CreateConstructorProxy(field, delegateType, constructor);
    }

    public static void tqusq(int typeToken, int constructorToken, int declaringTypeToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        ConstructorInfo constructor = (ConstructorInfo)MethodBase.GetMethodFromHandle(
            module.ResolveMethodHandle(constructorToken ^ ConstructorKey),
            module.ResolveTypeHandle(declaringTypeToken ^ TypeKey));
        CreateConstructorProxy(field, delegateType, constructor);
    }

    private static void CreateMethodProxy(FieldInfo field, Type delegateType, MethodInfo method)
    {
        if (method.IsStatic)
        {
            field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
            return;
        }

        ParameterInfo[] parameters = method.GetParameters();
        int count = parameters.Length + 1;
        Type[] types = new Type[count];
        types[0] = method.DeclaringType.IsValueType
            ? method.DeclaringType.MakeByRefType()
            : typeof(object);
        for (int index = 1; index < count; index++)
            types[index] = parameters[index - 1].ParameterType;

        DynamicMethod proxy = new DynamicMethod(string.Empty, method.ReturnType, types, delegateType, true);
        ILGenerator il = proxy.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        EmitLoadArguments(il, 1, count);
        il.Emit(field.IsAssembly ? OpCodes.Callvirt : OpCodes.Call, method);
        il.Emit(OpCodes.Ret);
        field.SetValue(null, proxy.CreateDelegate(delegateType));
    }

    private static void CreateConstructorProxy(FieldInfo field, Type delegateType, ConstructorInfo constructor)
    {
        ParameterInfo[] parameters = constructor.GetParameters();
        int count = parameters.Length;
        Type[] types = new Type[count];
        for (int index = 0; index < count; index++)
            types[index] = parameters[index].ParameterType;

        DynamicMethod proxy = new DynamicMethod(string.Empty, constructor.DeclaringType, types, delegateType, true);
        ILGenerator il = proxy.GetILGenerator();
        EmitLoadArguments(il, 0, count);
        il.Emit(OpCodes.Newobj, constructor);
        il.Emit(OpCodes.Ret);
        Delegate created = proxy.CreateDelegate(delegateType);
        field.SetValue(null, created);
    }

    private static void EmitLoadArguments(ILGenerator il, int start, int end)
    {
        for (int index = start; index < end; index++)
            switch (index)
            {
                case (0):
                    il.Emit(OpCodes.Ldarg_0);
                    break;
                case (1):
                    il.Emit(OpCodes.Ldarg_1);
                    break;
                case (2):
                    il.Emit(OpCodes.Ldarg_2);
                    break;
                case (3):
                    il.Emit(OpCodes.Ldarg_3);
                    break;

                default:
                    il.Emit(OpCodes.Ldarg_S, index);
                    break;
            }
    }


    private static ModuleHandle module;
}
