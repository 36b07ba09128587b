/*
 * Reports uses of mscorlib or System types that the Windows Phone 8 reference assemblies do not
 * define. For one module it walks every type's base type, interfaces, attributes, fields,
 * properties, events, methods, IL operands and nested types, sending each type reference through
 * VerifyType(TypeReference). Static caches hold the type names of each reference assembly, loaded
 * lazily on first lookup and shared by all modules checked in the process. The typeName and
 * context fields are set just before each check so that PrintWarning can say where the reference
 * was found. Any metadata shape the walk does not recognise throws, which fails the whole module.
 */
using Microsoft.Win32;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.IO;

namespace Unity
{
	sealed class WP8Verify
	{
		/// <summary>
		/// Maps a reference assembly's short name to the full names of all its top-level and nested
		/// types, so each reference assembly is read from disk only once per process.
		/// </summary>
		private static readonly Dictionary<string, HashSet<string>> assemblies = new Dictionary<string, HashSet<string>>();
		/// <summary>
		/// Maps the same short names to the full assembly display names shown in warning text.
		/// </summary>
		private static readonly Dictionary<string, string> assemblyFullNames = new Dictionary<string, string>();

		static private string referenceAssembliesPath;
		/// <summary>
		/// Hashes of warnings already printed for this module, so a repeated warning is not printed
		/// again.
		/// </summary>
		private readonly HashSet<int> warnings = new HashSet<int>();
		private readonly ModuleDefinition module;
		private readonly string moduleName;
		/// <summary>
		/// typeName and context record where the reference being checked was found;
		/// VerifyType(TypeDefinition) sets them and PrintWarning reads them.
		/// </summary>
		private string typeName;
		private string context;

		/// <summary>
		/// The path is resolved on the first call and cached. The default value of four registry
		/// keys is tried in order (machine, then user; the 32-bit view, then the native view), and
		/// the first string found wins. If none is set, Program Files (x86) is used, and plain
		/// Program Files if that folder is missing.
		/// </summary>
		private static string GetReferenceAssembliesPath()
		{
			if (referenceAssembliesPath == null)
			{
				string[] registryPaths = new string[]
                {
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\WindowsPhone\v8.0\Framework Reference Assemblies",
                    @"HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\WindowsPhone\v8.0\Framework Reference Assemblies",
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SDKs\WindowsPhone\v8.0\Framework Reference Assemblies",
                    @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Microsoft SDKs\WindowsPhone\v8.0\Framework Reference Assemblies"
                };

				foreach (string registryPath in registryPaths)
				{
					// Passing a null value name reads the key's default value; null comes back
					// when the key is absent.
					referenceAssembliesPath = Registry.GetValue(registryPath, null, null) as string;
					if (referenceAssembliesPath != null)
						break;
				}

				if (referenceAssembliesPath == null)
				{
					string path = @"Reference Assemblies\Microsoft\Framework\WindowsPhone\v8.0";
					referenceAssembliesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), path);
					if (!Directory.Exists(referenceAssembliesPath))
						referenceAssembliesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), path);
				}
			}

			return referenceAssembliesPath;
		}

		/// <summary>
		/// Falls back to the short name when the assembly is not cached. In the callers HasType has
		/// already loaded it.
		/// </summary>
		private static string GetAssemblyFullName(string assemblyName)
		{
			string fullName;
			if (assemblyFullNames.TryGetValue(assemblyName, out fullName))
				return fullName;
			return assemblyName;
		}

		/// <summary>
		/// Any failure to read or index a reference assembly is thrown on, so the module being
		/// verified fails rather than passing unchecked. Nothing is cached on failure, so the load
		/// is tried again on the next call.
		/// </summary>
		private static bool HasType(string assemblyName, string typeFullName)
		{
			HashSet<string> types;
			// The caches are filled only after GetTypes returns, so a throwing load leaves both
			// dictionaries unchanged.
			if (!assemblies.TryGetValue(assemblyName, out types))
			{
				string assemblyFullName;
				types = GetTypes(Path.Combine(GetReferenceAssembliesPath(), assemblyName + ".dll"), out assemblyFullName);
				assemblies.Add(assemblyName, types);
				assemblyFullNames.Add(assemblyName, assemblyFullName);
			}
			// Names use Cecil's full-name form, so a nested type is matched as "Outer/Inner".
			return types.Contains(typeFullName);
		}

		private static HashSet<string> GetTypes(string path, out string assemblyFullName)
		{
			var module = ModuleDefinition.ReadModule(path);
			assemblyFullName = module.Assembly.Name.FullName;
			var types = new HashSet<string>();
			foreach (TypeDefinition type in module.Types)
			{
				// "<Module>" is the pseudo-type that holds module-level members, so it is not a
				// real type to match against.
				if (type.FullName == "<Module>")
					continue;
				// Duplicate names throw. HasType passes this on, so the module being verified fails.
				if (!types.Add(type.FullName))
					throw new Exception("Assembly contains multiple types with the same name.");
				AddNestedTypes(types, type);
			}
			return types;
		}

		private static void AddNestedTypes(HashSet<string> types, TypeDefinition type)
		{
			foreach (TypeDefinition nested in type.NestedTypes)
			{
				if (!types.Add(nested.FullName))
					throw new Exception("Assembly contains multiple nested types with the same name.");
				AddNestedTypes(types, nested);
			}
		}

		/// <summary>
		/// Verifies assembly on specified path.
		/// </summary>
		/// <exception cref="BadImageFormatException" />
		/// <exception cref="FileNotFoundException" />
		/// <exception cref="FileLoadException" />
		/// <exception cref="ArgumentException" />
		/// <exception cref="Exception" />
		public static void Process(string path)
		{
			Process(ModuleDefinition.ReadModule(path));
		}

		/// <summary>
		/// Verifies specified assembly.
		/// </summary>
		/// <param name="module">
		/// Assembly.
		/// </param>
		public static void Process(ModuleDefinition module)
		{
			// The constructor does all the verification, so the instance is discarded.
			new WP8Verify(module);
		}

		private WP8Verify(ModuleDefinition module)
		{
			this.module = module;
			moduleName = module.Assembly.Name.FullName;

			foreach (TypeDefinition type in this.module.Types)
				VerifyType(type);
		}

		private void VerifyType(TypeDefinition type)
		{
			// typeName is overwritten by nested types, which is why they are walked last.
			typeName = type.FullName;

			// Base type.
			context = "Base type.";
			// Interfaces and System.Object have a null BaseType, which VerifyType(TypeReference)
			// ignores.
			VerifyType(type.BaseType);

			// Interfaces.
			foreach (var iface in type.Interfaces)
			{
				context = string.Format("\"{0}\" interface.", iface.FullName);
				VerifyType(iface);
			}

			// Attributes.
			context = "Attribute.";
			VerifyCustomAttributes(type.CustomAttributes);

			// Fields.
			foreach (FieldDefinition field in type.Fields)
			{
				context = string.Format("\"{0}\" field type.", field.Name);
				VerifyType(field.FieldType);

				context = string.Format("\"{0}\" field attribute.", field.Name);
				VerifyCustomAttributes(field.CustomAttributes);
			}

			// Properties.
			foreach (PropertyDefinition property in type.Properties)
			{
				context = string.Format("\"{0}\" property type.", property.Name);
				VerifyType(property.PropertyType);

				context = string.Format("\"{0}\" property attribute.", property.Name);
				VerifyCustomAttributes(property.CustomAttributes);

				context = string.Format("\"{0}\" property getter.", property.Name);
				// Accessors also appear in type.Methods and are checked again there under their
				// method-name context.
				VerifyMethod(property.GetMethod, true);
				context = string.Format("\"{0}\" property setter.", property.Name);
				VerifyMethod(property.SetMethod, true);
			}

			// Events.
			foreach (EventDefinition evt in type.Events)
			{
				context = string.Format("\"{0}\" event type.", evt.Name);
				VerifyType(evt.EventType);

				context = string.Format("\"{0}\" event attribute.", evt.Name);
				VerifyCustomAttributes(evt.CustomAttributes);

				context = string.Format("\"{0}\" event adder.", evt.Name);
				VerifyMethod(evt.AddMethod, true);
				context = string.Format("\"{0}\" event remover.", evt.Name);
				VerifyMethod(evt.RemoveMethod, true);
			}

			// Methods.
			foreach (MethodDefinition method in type.Methods)
			{
				if (method.Name == ".ctor")
					context = "Constructor.";
				else if (method.Name == ".cctor")
					context = "Static constructor.";
				else
					context = string.Format("\"{0}\" method.", method.Name);

				VerifyMethod(method, false);
			}

			// Nested types.
			foreach (TypeDefinition nested in type.NestedTypes)
				VerifyType(nested);
		}

		private void VerifyType(TypeReference type)
		{
			if (type == null)
				return;

			// The branch depends on which metadata table the reference came from.
			switch (type.MetadataToken.TokenType)
			{
				// This is a type from another assembly. Only mscorlib and System scopes are
				// checked against the reference set; references into other assemblies pass. A
				// module-reference scope throws.
				case TokenType.TypeRef:
					{
						if (type.Scope.MetadataScopeType != MetadataScopeType.AssemblyNameReference)
							throw new NotImplementedException();
						var scope = (AssemblyNameReference)type.Scope;
						if (scope.Name == "mscorlib")
						{
							if (!HasType("mscorlib", type.FullName))
								PrintWarning(GetAssemblyFullName("mscorlib"), type.FullName);
						}
						else if (scope.Name == "System")
						{
							if (!HasType("System", type.FullName))
								PrintWarning(GetAssemblyFullName("System"), type.FullName);
						}
						break;
					}
				// Arrays, pointers, by-refs and generic instances check only their element type.
				// For example, int[] leads to the check of System.Int32 in mscorlib.
				case TokenType.TypeSpec:
					{
						TypeSpecification spec = (TypeSpecification)type;
						VerifyType(spec.ElementType);
						break;
					}
				// Generic parameters carry no scope, so only their constraint types are checked.
				case TokenType.GenericParam:
					{
						GenericParameter param = type as GenericParameter;
						if (param != null)
							foreach (var constraint in param.Constraints)
								VerifyType(constraint);
						else
							throw new NotImplementedException();
						break;
					}
				// Types defined in this module are walked separately by
				// VerifyType(TypeDefinition).
				case TokenType.TypeDef:
					break;
				default:
					throw new NotImplementedException();
			}
		}

		private void VerifyCustomAttributes(IEnumerable<CustomAttribute> attributes)
		{
			foreach (CustomAttribute attribute in attributes)
			{
				VerifyType(attribute.AttributeType);

				foreach (var field in attribute.Fields)
				{
				}

				foreach (var property in attribute.Properties)
				{
				}

				var constructor = attribute.Constructor;
			}
		}

		/// <summary>
		/// Checks the signature types, attributes, generic constraints and, when there is a body,
		/// every IL operand. Abstract and extern methods have no body.
		/// </summary>
		private void VerifyMethod(MethodDefinition method, bool ignoreContext)
		{
			if (method == null)
				return;

			VerifyType(method.ReturnType);

			VerifyCustomAttributes(method.CustomAttributes);

			foreach (ParameterDefinition param in method.Parameters)
				VerifyType(param.ParameterType);

			foreach (GenericParameter param in method.GenericParameters)
				foreach (var constraint in param.Constraints)
					VerifyType(constraint);

			if (method.Body != null)
				VerifyBody(method.Body);
		}

		private void VerifyBody(MethodBody body)
		{
			// Operands with no type to check, such as branch targets, literals and parameters,
			// pass through; an operand kind not listed throws.
			foreach (Instruction ins in body.Instructions)
			{
				if (ins.Operand == null)
					continue;

				if (ins.Operand is MemberReference)
				{
					FieldReference fieldRef = ins.Operand as FieldReference;
					if (fieldRef != null)
						VerifyType(fieldRef.FieldType);
					else
					{
						// A method reference checks only its declaring type. For a call to
						// System.Console.WriteLine, only System.Console is looked up.
						MethodReference methodRef = ins.Operand as MethodReference;
						if (methodRef != null)
							VerifyType(methodRef.DeclaringType);
						else
						{
							// Generic parameter operands are skipped rather than having their
							// constraints checked.
							GenericParameter param = ins.Operand as GenericParameter;
							if (param == null)
							{
								TypeReference type = ins.Operand as TypeReference;
								if (type != null)
									VerifyType(type);
								else
									throw new NotImplementedException();
							}
						}
					}
				}
				else if (ins.Operand is VariableDefinition)
				{
					VariableDefinition variable = (VariableDefinition)ins.Operand;
					VerifyType(variable.VariableType);
				}
				else if (ins.Operand is ParameterDefinition ||
						 ins.Operand is Instruction ||
						 ins.Operand is Instruction[] ||
						 ins.Operand is string ||
						 ins.Operand is int ||
						 ins.Operand is long ||
						 ins.Operand is sbyte ||
						 ins.Operand is float ||
						 ins.Operand is double)
				{
				}
				else
					throw new NotImplementedException();
			}
		}

		private void PrintWarning(string assembly, string type)
		{
			// All five parts go into the key. The same missing type is therefore reported again
			// for a different type, module or context, but only once per place. For example, two
			// uses inside one method print a single line.
			int hash = (type + assembly + typeName + moduleName + context).GetHashCode();
			if (!warnings.Add(hash))
				return;

			Console.WriteLine(@"Windows Phone 8 doesn't support ""{0}, {1}"". Used by ""{2}, {3}"". Context: {4}", type, assembly, typeName, moduleName, context);
		}
	}
}
