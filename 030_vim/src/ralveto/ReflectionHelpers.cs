/*
 * Compiles, once per delegate type, a delegate that calls a constructor or copies properties,
 * using expression trees so that later calls need no reflection. Constructor inspects a delegate's
 * Invoke signature, finds a public instance constructor of the return type whose parameter types
 * match exactly and in order, and compiles a lambda that creates the object. The
 * ConstructorAdapter classes supply such a delegate type for two, three or four arguments.
 * PropertyGetterAdapter compiles a delegate that fills every public field of a struct from the
 * same-named property of an input object.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace ralveto
{
    internal static class Constructor<TConstructDelegate>
        where TConstructDelegate : class
    {
        /// <summary>
        /// Built in the static constructor, once per closed delegate type. If generation throws,
        /// the ArgumentException surfaces wrapped in a TypeInitializationException on every access.
        /// </summary>
        public static readonly TConstructDelegate Invoke;
        static Constructor()
        {
            Invoke = GenerateInvokeMethod();
        }

        private static TConstructDelegate GenerateInvokeMethod()
        {
            Type delegateType = typeof(TConstructDelegate);
            if (!delegateType.IsSubclassOf(typeof(Delegate)))
            {
                throw new ArgumentException("Specified type is not a delegate");
            }

            // A delegate's Invoke method carries its parameter list and return type, which here
            // give the constructor arguments and the type to build.
            var returnValueType = delegateType.GetMethod("Invoke");
            var invokeParams = returnValueType.GetParameters();
            var invokeParamsCount = invokeParams.Length;
            var constructedType = returnValueType.ReturnType;

            // Rejects interfaces, pointers and enums; classes and non-enum value types pass.
            if (!constructedType.IsClass && (!constructedType.IsValueType || constructedType.IsEnum))
            {
                throw new ArgumentException("Return type should be a class or struct");
            }

            var constructors = constructedType.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
            ConstructorInfo constructor = null;

            // Picks the first public constructor with the same count and exactly equal parameter
            // types in order. No conversion or base-type match is allowed, so a constructor taking
            // object does not match a delegate taking string.
            foreach (var c in constructors)
            {
                var constructorParams = c.GetParameters();
                var constructorParamsCount = constructorParams.Length;
                if (constructorParamsCount == invokeParamsCount)
                {
                    int i = 0;
                    for (; i < constructorParamsCount; i++)
                    {
                        if (constructorParams[i].ParameterType != invokeParams[i].ParameterType)
                            break;
                    }
                    if (i == constructorParamsCount)
                    {
                        constructor = c;
                        break;
                    }
                }
            }

            if (constructor == null)
            {
                throw new ArgumentException("Return type has no constructor with matching arguments");
            }

            var parameters = new ParameterExpression[invokeParamsCount];
            for (int i = 0; i < invokeParamsCount; i++)
            {
                parameters[i] = Expression.Parameter(invokeParams[i].ParameterType);
            }

            // The lambda's parameters are passed straight to the constructor, giving (a, b) => new
            // T(a, b) for two arguments.
            var ctorExpr = Expression.New(constructor, parameters);
            var expr = Expression.Lambda<TConstructDelegate>(ctorExpr, parameters);
            return expr.Compile();
        }
    }

    /// <summary>
    /// Each adapter declares its own delegate type, so Constructor is generated and cached
    /// separately for every combination of constructed and parameter types. For example,
    /// ConstructorAdapter&lt;Foo, int, string&gt;.Invoke(1, s) calls Foo's public (int, string)
    /// constructor.
    /// </summary>
    public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2>
    {
        public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2)
        {
            return Constructor<ConstructSignature>.Invoke(param1, param2);
        }

        public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2);
    }

    public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2, TParamType3>
    {
        public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2, TParamType3 param3)
        {
            return Constructor<ConstructSignature>.Invoke(param1, param2, param3);
        }

        public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2, TParamType3 param3);
    }

    public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2, TParamType3, TParamType4>
    {
        public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2, TParamType3 param3, TParamType4 param4)
        {
            return Constructor<ConstructSignature>.Invoke(param1, param2, param3, param4);
        }

        public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2, TParamType3 param3, TParamType4 param4);
    }

    public static class PropertyGetterAdapter<T, TProperties> where TProperties : struct
    {
        public static readonly GetterDelegate Invoke;
        static PropertyGetterAdapter()
        {
            // Compiled once per T and TProperties pair.
            Invoke = GenerateInvokeMethod();
        }

        private static GetterDelegate GenerateInvokeMethod()
        {
            var propType = typeof(TProperties);
            var parameter = Expression.Parameter(typeof(T));
            var paramOut = Expression.Parameter(propType.MakeByRefType());
            
            // Every public field of the struct must match a readable property of T by name, with
            // an assignable type. Otherwise building the expression throws inside the static
            // constructor.
            var fields = propType.GetFields();
            var assigns = new Expression[fields.Length];
            for (int i=0; i<fields.Length; i++)
            {
                var fieldInfo = fields[i];
                var propGetter = Expression.Property(parameter, fieldInfo.Name);
                var fieldGetter = Expression.Field(paramOut, fieldInfo);
                // For a struct with fields Width and Name this builds properties.Width =
                // input.Width; properties.Name = input.Name.
                assigns[i] = Expression.Assign(fieldGetter, propGetter);
            }

            var block = Expression.Block(assigns);
            var expr = Expression.Lambda<GetterDelegate>(block, new[] { parameter, paramOut });

            return expr.Compile();
        }

        /// <summary>
        /// The struct comes back through an out parameter, so the compiled code writes its fields
        /// directly into the caller's variable.
        /// </summary>
        public delegate void GetterDelegate(T input, out TProperties properties);
    }
}
