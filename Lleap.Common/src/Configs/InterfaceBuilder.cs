/*
 * Emits at runtime an interface type with one abstract get/set property per map entry, so
 * ConfigStore can pass it to Build as a generic argument. Each call defines a fresh run-only
 * dynamic assembly and module, and every emitted type carries the same name.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;

namespace Lleap.Common.Configs
{
	///This is a class that dynamically builds an interface type so I can use it with the ConfigStore.Build method
	///Instead of writing all the getters and setters this create them automatically.
	///
	///See ConfigStore.DynamicAccess.cs for usage
	internal static class InterfaceBuilder
	{
		public static Type CreateDynamicInterface(Dictionary<string, string> memberMap)
		{
			TypeBuilder typeBuilder = GetTypeBuilder();
			foreach (var entry in memberMap)
			{
				// The map value is a type name such as System.String, resolved with Type.GetType.
				CreateProperty(typeBuilder, entry.Key, Type.GetType(entry.Value));
			}

			return typeBuilder.CreateType();
		}

		private static TypeBuilder GetTypeBuilder()
		{
			var typeSignature = "MyDynamicType";
			var an = new AssemblyName(typeSignature);
			AppDomain domain = AppDomain.CurrentDomain;
			AssemblyBuilder assemblyBuilder = domain.DefineDynamicAssembly(an, AssemblyBuilderAccess.Run);

			ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule("MainModule");

			// The Interface and Abstract flags make the type usable as the proxied interface T,
			// which needs no implementing class.
			TypeBuilder tb = moduleBuilder.DefineType(typeSignature,
				TypeAttributes.Public |
				TypeAttributes.Interface |
				TypeAttributes.Abstract |
				TypeAttributes.AutoClass |
				TypeAttributes.AnsiClass |
				TypeAttributes.BeforeFieldInit |
				TypeAttributes.AutoLayout,
				null);

			return tb;
		}

		private static void CreateProperty(TypeBuilder tb, string propertyName, Type propertyType)
		{
			PropertyBuilder propertyBuilder = tb.DefineProperty(propertyName, PropertyAttributes.HasDefault, propertyType, null);

			// Interface members must be abstract and virtual, so the accessors get no method body.
			MethodAttributes getSetAttr = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.Abstract | MethodAttributes.SpecialName;

			MethodBuilder getter = tb.DefineMethod("get_" + propertyName, getSetAttr, propertyType, Type.EmptyTypes);
			ILGenerator getterIL = getter.GetILGenerator();

			MethodBuilder setter = tb.DefineMethod("set_" + propertyName, getSetAttr, null, new Type[] { propertyType });

			// Binding the accessors lets GetProperty(key).GetValue and SetValue call get_key and
			// set_key, which ConfigProxy intercepts.
			propertyBuilder.SetGetMethod(getter);
			propertyBuilder.SetSetMethod(setter);


		}
	}
}
