/*
 * Adds runtime reflection data to every non-interface type declaration in the translated syntax
 * tree. Each such type gets two public static generator methods that take a Type as `$t` and
 * return arrays of FieldInfo and MethodInfo objects, built from its qualified public fields and
 * its non-constructor methods. It also gets a lazy static `$Type` getter backed by a cached
 * `_$Type` field. That getter creates a ClassType, or a GenericTypeDefinition for generic
 * definitions, from the qualified name, a map of method names, a base-type callback and the
 * generator names. The checks CanGetFieldInfoOf and CanGetParameterInfoOf decide which members and
 * parameter types are described precisely.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class IntroduceReflectionType : DepthFirstAstTransform
    {
        /// <summary>
        /// Name of the Type parameter on both generator methods; every FieldInfo and MethodInfo
        /// built inside them receives this identifier as its first argument, and field type
        /// expressions use it to reach generic instance types.
        /// </summary>
        private const string GenerateMemberInfoArgName = "$t";
        
        private const string GenerateFieldInfoMethodName = "$GenerateFieldInfo";
        private const string GenerateMethodInfoMethodName = "$GenerateMethodInfo";

        /// <summary>
        /// Interfaces are left untouched. For other types the steps run in a fixed order: the field
        /// generator, then the method generator, then the type accessor, which names the field and
        /// method generators. Each step appends members to the declaration.
        /// </summary>
        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            var typeDefinition = typeDeclaration.Definition();
            
            if (typeDefinition.IsInterface)
                return null;
            
            IntroduceMemberInfoGeneratorOn(
                typeDeclaration,
                GenerateFieldInfoMethodName,
                FieldInfoType(),
                FieldInfosFor(typeDeclaration));

            IntroduceMemberInfoGeneratorOn(
                typeDeclaration,
                GenerateMethodInfoMethodName,
                MethodInfoType(),
                MethodInfosFor(typeDeclaration));

            IntroduceTypeAccessorOn(typeDeclaration);

            return null;
        }

        /// <summary>
        /// Produces `public static &lt;CLI array&gt; name($t: Type) { return new array of
        /// memberInfoType with the given elements; }` and appends it to the type's members.
        /// </summary>
        private void IntroduceMemberInfoGeneratorOn(
            TypeDeclaration typeDeclaration,
            string generatorMethodName,
            AstType memberInfoType,
            IEnumerable<Expression> memberInfoExpressions)
        {
            MethodDeclaration generatorMethod = new MethodDeclaration
            {
                Modifiers = Modifiers.Public | Modifiers.Static,
                Name = generatorMethodName,
                ReturnType = CLIArray(),
                Parameters =
                {
                    new ParameterDeclaration { Type = SystemType(), Name = GenerateMemberInfoArgName },
                },
                Body = new BlockStatement
                {
                    ActionScriptAstNodeBuilder.NewArrayWithElements(
                        TypeExpressionFor(memberInfoType),
                        memberInfoExpressions).Return()
                }
            };
            typeDeclaration.Members.Add(generatorMethod);
        }

        private IEnumerable<Expression> FieldInfosFor(TypeDeclaration typeDeclaration)
        {
            // Pairs each field declaration with its metadata definition. ToList takes the snapshot
            // before the generator method is added. CanGetFieldInfoOf also rejects pairs whose
            // definition is null.
            var fields = typeDeclaration.Members.OfType<FieldDeclaration>()
                .Select(m => new { Declaration = m, Definition = m.Definition() })
                .Where(pair => CanGetFieldInfoOf(pair.Definition))
                .ToList();

            // Each FieldInfo receives `$t`, the field type expression, the metadata name and the
            // name from the declaration, so both names stay available even when they differ.
            return from field in fields
                   select new ObjectCreateExpression(
                       FieldInfoType(),
                       GenerateMemberInfoArgName.ToIdentifier(),
                       FieldTypeExpressionFor(
                           AstTypeFor(field.Definition)),
                       field.Definition.Name.ToExpression(),
                       DeclarationNameFor(field.Declaration));
        }

        private IEnumerable<Expression> MethodInfosFor(TypeDeclaration typeDeclaration)
        {
            // Declarations without a definition and all constructors are dropped. Unlike fields,
            // methods are not filtered by visibility or parameter types.
            var methods = typeDeclaration.Members.OfType<MethodDeclaration>()
                .Select(m => m.Definition())
                .Where(md => md != null)
                .Where(md => !md.IsConstructor)
                .ToList();

            // Each MethodInfo receives `$t`, the metadata name and an array of ParameterInfo
            // objects; a method with no parameters gets an empty array.
            return from method in methods
                   select new ObjectCreateExpression(
                       MethodInfoType(),
                       GenerateMemberInfoArgName.ToIdentifier(),
                       method.Name.ToExpression(),
                       ParametersExpressionFor(method.Parameters));
        }

        private Expression ParametersExpressionFor(IEnumerable<ParameterDefinition> parameters)
        {
            var elements = parameters.Select(ParameterInfoExpressionFor);
            
            return ActionScriptAstNodeBuilder.NewArrayWithElements(
                TypeExpressionFor(ParameterInfoType()),
                elements);
        }

        private Expression ParameterInfoExpressionFor(ParameterDefinition parameterDefinition)
        {
            // Parameter types that fail CanGetParameterInfoOf are described as System.Object
            // instead of being dropped, so the array length still matches the parameter count. For
            // example, an int parameter gets its own type, while a List<int> parameter, being a
            // generic instance, becomes Object.
            var typeExpr = CanGetParameterInfoOf(parameterDefinition) ?
                TypeExpressionFor(parameterDefinition.ParameterType, AstTypeFor(parameterDefinition)) :
                TypeExpressionFor(ActionScriptAstNodeBuilder.SystemObject());

            return new ObjectCreateExpression(
                ParameterInfoType(),
                typeExpr);
        }

        private static AstType AstTypeFor(ParameterDefinition parameterDefinition)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(parameterDefinition.ParameterType);
        }

        private static AstType AstTypeFor(FieldDefinition definition)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(definition.FieldType);
        }

        /// <summary>
        /// Determines if the field is publicly visible and its type can be mapped to ActionScript.
        /// </summary>
        public static bool CanGetFieldInfoOf(FieldDefinition definition)
        {
            if (definition == null)
                return false;

            if (!definition.IsPublic)
                return false;

            if (definition.HasEraseTypeAttribute())
                return false;

            TypeReference fieldType = definition.FieldType;
            if (fieldType == null)
                return false;

            // A generic parameter such as T is accepted without resolving it, because its actual
            // type is only known through `$t` when the generator runs.
            if (fieldType.IsGenericParameter)
                return true;

            // Resolve gives null when the type's definition cannot be found, and such fields are
            // excluded.
            TypeDefinition typeDefinition = fieldType.Resolve();
            if (typeDefinition == null)
                return false;

            if (typeDefinition.HasNotConvertedAttribute())
                return false;

            return true;
        }

        private static bool CanGetParameterInfoOf(ParameterDefinition parameterDefinition)
        {
            var paramType = parameterDefinition.ParameterType;

            // primitive boxable types are allowed and handled specially
            if (paramType.FullName == "System.Int32")
                return true;
            if (paramType.FullName == "System.String")
                return true;
            if (paramType.FullName == "System.Single")
                return true;
            if (paramType.FullName == "System.Boolean")
                return true;

            // The following checks reject any other primitive, any constructed generic, generic
            // parameter or array, each of which falls back to Object in
            // ParameterInfoExpressionFor.
            if (paramType.IsPrimitive)
                return false;

            if (paramType.IsGenericInstance)
                return false;

            if (paramType.IsGenericParameter)
                return false;

            if (paramType.IsArray)
                return false;

            TypeDefinition typeDefinition = null;
            // A resolution failure is turned into a false result, so one unresolvable parameter
            // type does not abort the whole transform.
            try
            {
                typeDefinition = paramType.CheckedResolve();
            }
            catch (ResolutionException)
            {
                return false;
            }

            if (typeDefinition == null)
                return false;

            // Delegate types and types marked as not converted are rejected even when they
            // resolve.
            if (typeDefinition.IsDelegate())
                return false;

            if (typeDefinition.HasNotConvertedAttribute())
                return false;

            return true;
        }

        private static bool IsSupportedMethod(MethodDefinition md)
        {
            // All gives true for an empty parameter list.
            return md.Parameters.All(CanGetParameterInfoOf);
        }

        private static AstType FieldInfoType()
        {
            return ActionScriptAstNodeBuilder.AstTypeFor("System.Reflection", "FieldInfo", false);
        }

        private static AstType MethodInfoType()
        {
            return ActionScriptAstNodeBuilder.AstTypeFor("System.Reflection", "MethodInfo", false);
        }

        private static AstType ParameterInfoType()
        {
            return ActionScriptAstNodeBuilder.AstTypeFor("System.Reflection", "ParameterInfo", false);
        }

        private static void IntroduceTypeAccessorOn(TypeDeclaration typeDeclaration)
        {
            // Static cache for the type's reflection object; it starts unset and is filled by the
            // first call to `$Type`.
            var typeField = new FieldDeclaration
            {
                Variables = { new VariableInitializer("_$Type") },
                ReturnType = SystemType(),
                Modifiers = Modifiers.Public | Modifiers.Static
            };

            // The field is referenced through the declaring type. Each use below takes a clone so
            // that no node is inserted into the tree twice.
            var fieldRef = typeDeclaration.Reference().Member(typeField.FieldName());
            // The generated getter is `return _$Type != null ? _$Type : (_$Type = new ...)`, so
            // the reflection object is created once on first access and reused afterwards. The
            // MethodSemantic.Getter annotation marks it as a getter.
            typeDeclaration.Members.Add(
                new MethodDeclaration
                {
                    Modifiers = Modifiers.Public | Modifiers.Static,
                    Name = "$Type",
                    ReturnType = SystemType(),
                    Body = new BlockStatement
                        {
                            fieldRef.NotEqual(new NullReferenceExpression()).Conditional(
                                fieldRef.Clone(),
                                fieldRef.Clone().Assign(TypeCreationExpressionFor(typeDeclaration)))
                                .Return()
                        }
                }.WithAnnotation(MethodSemantic.Getter));
            
            // The backing field is appended after the accessor method.
            typeDeclaration.Members.Add(typeField);
        }

        private static ObjectCreateExpression TypeCreationExpressionFor(TypeDeclaration typeDeclaration)
        {
            // Generic type definitions get a GenericTypeDefinition carrying their type parameters.
            // All other types get a ClassType, which also receives the method-info generator.
            return typeDeclaration.IsGenericTypeDefinition() ?
                   GenericTypeDefinitionExpressionFor(typeDeclaration) :
                   ClassTypeExpressionFor(typeDeclaration);
        }

        private static ObjectCreateExpression GenericTypeDefinitionExpressionFor(TypeDeclaration typeDeclaration)
        {
            // Argument order: qualified name, member map, base-type callback, field-info generator
            // name, array of type parameter references. No method-info generator is passed here.
            return new ObjectCreateExpression(
                SystemGenericTypeDefinition(),
                FullyQualifiedReferenceTo(typeDeclaration),
                MemberMapFor(typeDeclaration),
                BaseReflectionTypeGeneratorOf(typeDeclaration),
                GenerateFieldInfoMethodName.ToIdentifier(),
                ArrayOfTypeParameterReferences(typeDeclaration)
            );
        }

        private static ObjectCreateExpression ClassTypeExpressionFor(TypeDeclaration typeDeclaration)
        {
            return new ObjectCreateExpression(
                SystemClassType(),
                FullyQualifiedReferenceTo(typeDeclaration),
                MemberMapFor(typeDeclaration),
                BaseReflectionTypeGeneratorOf(typeDeclaration),
                GenerateFieldInfoMethodName.ToIdentifier(),
                GenerateMethodInfoMethodName.ToIdentifier());
        }

        private static Expression DeclarationNameFor(FieldDeclaration declaration)
        {
            // Single throws unless the declaration declares exactly one variable, so a declaration
            // like `int a, b;` would fail here.
            return declaration.Variables.Single().Name.ToExpression();
        }

        private static ObjectLiteralExpression MemberMapFor(TypeDeclaration typeDeclaration)
        {
            // Builds an object literal keyed by metadata method names, with declaration names as
            // values. The parameterless instance constructor comes after the ordinary methods.
            return new ObjectLiteralExpression(
                MethodDescriptorsFor(typeDeclaration)
                .Concat(ParameterlessConstructorDescriptorFor(typeDeclaration)));
        }

        private static IEnumerable<NamedArgumentExpression> MethodDescriptorsFor(TypeDeclaration typeDeclaration)
        {
            return MethodDescriptorsFor(typeDeclaration, definition => !definition.IsConstructor, declaration => declaration.Name.ToExpression());
        }

        private static IEnumerable<NamedArgumentExpression> MethodDescriptorsFor(TypeDeclaration typeDeclaration, System.Predicate<MethodDefinition> filter, System.Func<MethodDeclaration, Expression> selector)
        {
            // Declarations without a definition are skipped, and overloads are grouped under their
            // shared metadata name.
            var methods = (from member in typeDeclaration.Members.OfType<MethodDeclaration>()
                          select new { Declaration = member, Definition = member.Definition() } into pair
                          where pair.Definition != null && filter(pair.Definition)
                          group pair by pair.Definition.Name into g
                          select new
                          {
                              OriginalName = g.Key,
                              Methods = g.ToList()
                          }).ToList();

            // A name with one declaration maps to that declaration's name expression. A name with
            // two or more overloads maps to a list literal of all their declaration names, in
            // member order.
            return from candidate in methods
                   select new NamedArgumentExpression
                   {
                       Name = candidate.OriginalName,
                       Expression = candidate.Methods.Count > 1 ?
                                    ListLiteralWith(candidate.Methods.Select(pair => selector(pair.Declaration))) :
                                    selector(candidate.Methods[0].Declaration)
                   };
        }

        private static IEnumerable<NamedArgumentExpression> ParameterlessConstructorDescriptorFor(TypeDeclaration typeDeclaration)
        {
            // Uses the same grouping as MethodDescriptorsFor. Here the key is the constructor's
            // metadata name and the value is the name of its declaration. Static constructors and
            // constructors with parameters are excluded.
            return MethodDescriptorsFor(typeDeclaration, IsParameterlessInstanceConstructor, declaration => declaration.Name.ToExpression());
        }

        private static bool IsParameterlessInstanceConstructor(MethodDefinition definition)
        {
            return definition.IsConstructor &&
                   !definition.IsStatic &&
                   definition.Parameters.Count == 0;
        }

        private static InvocationExpression ArrayOfTypeParameterReferences(TypeDeclaration typeDeclaration)
        {
            // Builds an array of Type whose elements are identifiers named after the type
            // parameters; for a declaration like `Box<T>`, the array holds the identifier T.
            return ActionScriptAstNodeBuilder.NewArrayWithInitializer(
                TypeExpressionFor(SystemType()),
                 from p in typeDeclaration.TypeParameters
                 select p.Name.ToIdentifier());
        }

        private static AstType SystemClassType()
        {
            return System("ClassType");
        }

        private static AstType SystemGenericTypeDefinition()
        {
            return System("GenericTypeDefinition");
        }

        private static AstType System(string typeName)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor("System", typeName, false);
        }

        private static Expression FullyQualifiedReferenceTo(TypeDeclaration typeDeclaration)
        {
            return FullyQualifiedNameOf(typeDeclaration).ToIdentifier();
        }

        private static string FullyQualifiedNameOf(TypeDeclaration typeDeclaration)
        {
            var namespaceDeclaration = typeDeclaration.NamespaceDeclaration();

            // For example, type Player in namespace Game gives "Game.Player", and with an empty or
            // null namespace name just "Player".
            return (string.IsNullOrEmpty(namespaceDeclaration.Name)) ?
                typeDeclaration.Name :
                namespaceDeclaration.Name + "." + typeDeclaration.Name;
        }

        private static AstType SystemType()
        {
            return ActionScriptAstNodeBuilder.SystemType();
        }

        private static AstType CLIArray()
        {
            return ActionScriptAstNodeBuilder.CLIArray();
        }

        private static Expression BaseReflectionTypeGeneratorOf(TypeDeclaration typeDeclaration)
        {
            // System.CLIObject is the root of the hierarchy, so its base-type callback is null.
            // Every other type must have a base type, or an error is raised.
            if (IsCLIObject(typeDeclaration))
                return new NullReferenceExpression();

            // The first entry in BaseTypes is taken as the base class.
            AstType baseType = typeDeclaration.BaseTypes.FirstOrDefault();
            if (baseType == null)
                throw Errors.Unexpected(typeDeclaration, "Base type missing from " + typeDeclaration.Name + "! Has it been blacklisted?");

            // The base type is wrapped in a function cast to System.Type, so its type expression
            // is only evaluated when the callback is invoked, not when `$Type` builds the object.
            return new AnonymousMethodExpression
            {
                Body = new BlockStatement
                {
                    TypeExpressionFor(baseType.Clone()).Return()
                }
            }.CastTo(ActionScriptAstNodeBuilder.SystemType());
        }

        private static bool IsCLIObject(TypeDeclaration typeDeclaration)
        {
            return (typeDeclaration.Definition().FullName == "System.CLIObject");
        }

        private static Expression TypeExpressionFor(TypeReference typeRef, AstType astType)
        {
            // Builtin types are replaced by their mapped type before `typeof`, and the result is
            // passed to System.Type.ForClass.
            return ActionScriptAstNodeBuilder.SystemType().Invoke(
                "ForClass",
                new TypeOfExpression(
                    TypeMapper.IsBuiltin(typeRef) ? TypeMapper.MapBuiltinType(typeRef) : astType));
        }

        private static Expression TypeExpressionFor(AstType astType)
		{
            // Differs from FieldTypeExpressionFor only in the generic-parameter erasure mode and
            // in not naming `$t` as the field for generic instance types.
            return new TypeExpressionBuilder { GenericParameterReferences = TypeExpressionBuilder.GenericParameterErasure.Reference }.TypeExpressionFor(astType);
		}

		private static Expression FieldTypeExpressionFor(AstType astType)
		{
            return new TypeExpressionBuilder { GenericParameterReferences = TypeExpressionBuilder.GenericParameterErasure.Value, GenericInstanceTypeFieldName = GenerateMemberInfoArgName }.TypeExpressionFor(astType);
		}

        private static Expression ListLiteralWith(IEnumerable<Expression> expressions)
        {
            return new ListLiteralExpression(expressions);
        }
    }
}
