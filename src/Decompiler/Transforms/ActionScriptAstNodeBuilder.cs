/*
 * Converts Cecil type references into AST type nodes and supplies small builders for commonly
 * needed nodes. AstTypeFor classifies a reference in a fixed order: fake, generic parameter,
 * array, by-ref, primitive or void, interface, generic instance, then anything else. It recurses
 * into element types and generic arguments, and annotates the result with the reference it came
 * from. The string overload sends support types such as System.CLIArray or cil2as.ByRef through
 * the same path via a fake type reference. The remaining helpers build throw statements,
 * single-parameter methods, array literals and CLIArrayFactory calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using Unity.CecilTools;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Transforms
{
   internal static class ActionScriptAstNodeBuilder
   {
      /// <summary>
      /// This object is attached as an annotation to mark a type node as an interface that was
      /// built by name. The private constructor keeps Annotation the only instance, so the presence
      /// of that object is the whole signal.
      /// </summary>
      public sealed class SyntheticInterface
      {
         private SyntheticInterface() { }
         public static readonly SyntheticInterface Annotation = new SyntheticInterface();
      }

      public static AstType AstTypeFor(TypeReference typeReference)
      {
         // The attached TypeReference keeps the Cecil type available on the emitted node.
         return CreateAstTypeFor(typeReference).WithAnnotation(typeReference);
      }

      private static AstType CreateAstTypeFor(TypeReference typeReference)
      {
         // The first matching branch wins. Fake references and generic parameters use only the
         // erased name. Arrays recurse on their element type, so `int[][]` becomes an array type
         // of an array type of int.
         if (typeReference.IsFake())
         {
            return SimpleTypeFor(typeReference);
         }

         if (typeReference.IsGenericParameter)
            return SimpleTypeFor(typeReference);

         if (typeReference.IsArray)
            return ElementTypeAstFor(typeReference).MakeArrayType();

         // Every by-ref type maps to the single cil2as.ByRef type, whatever it points to, so `ref
         // int` and `ref string` produce the same node.
         if (typeReference.IsByReference)
            return ByRef();

         if (typeReference.IsPrimitive || IsVoid(typeReference))
            return new PrimitiveType(PrimitiveTypeNameFor(typeReference));

         // Interfaces are tested before generic instances, so a reference that passes both tests
         // gets only the erased name, with no type arguments.
         if (typeReference.IsInterface())
            return SimpleTypeFor(typeReference);

         if (typeReference.IsGenericInstance)
         {
            // The type arguments go back through AstTypeFor, so nested generic arguments are
            // converted and annotated at every level.
            return new SimpleType(
               NameErasure.ErasedNameFor(typeReference),
               ((GenericInstanceType)typeReference).GenericArguments.Select(AstTypeFor));
         }

         return SimpleTypeFor(typeReference);
      }

      private static SimpleType SimpleTypeFor(TypeReference typeReference)
      {
         return new SimpleType(NameErasure.ErasedNameFor(typeReference));
      }

      private static bool IsVoid(TypeReference typeReference)
      {
         return typeReference.MetadataType == MetadataType.Void;
      }

      /// <summary>
      /// Primitives map to C# keyword names, except IntPtr, which keeps its type name. Any
      /// MetadataType not listed here, including other kinds Cecil treats as primitive, throws
      /// ArgumentException.
      /// </summary>
      private static string PrimitiveTypeNameFor(TypeReference typeReference)
      {
         switch (typeReference.MetadataType)
         {
            case MetadataType.Byte:
                  return "byte";
            case MetadataType.Char:
                  return "char";
            case MetadataType.Boolean:
                  return "bool";
            case MetadataType.Int16:
                  return "short";
            case MetadataType.Int32:
                  return "int";
            case MetadataType.Int64:
                  return "long";
            case MetadataType.UInt16:
                  return "ushort";
            case MetadataType.UInt32:
                  return "uint";
            case MetadataType.UInt64:
                  return "ulong";
            case MetadataType.Single:
                  return "float";
            case MetadataType.Double:
                  return "double";
            case MetadataType.IntPtr:
                  return "IntPtr";
            case MetadataType.Void:
                  return "void";
            case MetadataType.SByte:
                  return "sbyte";
         }

         throw new ArgumentException("Unsupported primitive: " + typeReference);
      }

      private static AstType ElementTypeAstFor(TypeReference typeReference)
      {
         return AstTypeFor(ElementType.For(typeReference));
      }

      /// <summary>
      /// When isInterface is true, the SyntheticInterface marker is added on top of the
      /// TypeReference annotation that AstTypeFor already attaches.
      /// </summary>
      public static AstType AstTypeFor(string @namespace, string typeName, bool isInterface = false)
      {
         var node = AstTypeFor(TypeReferenceBuilder.FakeTypeReferenceFor(@namespace, typeName));

         return isInterface ? node.WithAnnotation(SyntheticInterface.Annotation) : node;
      }

      public static MethodDeclaration NewPublicMethod(string methodName, AstType parameterType, string parameterName,
        BlockStatement methodBody, AstType returnType)
      {
         var methodDeclaration = new MethodDeclaration
         {
            Name = methodName,
            Modifiers = Modifiers.Public,
            Body = methodBody,
            ReturnType = returnType
         };

         methodDeclaration.Parameters.Add(new ParameterDeclaration { Type = parameterType, Name = parameterName });

         return methodDeclaration;
      }

      public static ThrowStatement ThrowError(params Expression[] args)
      {
         // `Error` is built as a PrimitiveType node carrying a bare name, so unlike the AstTypeFor
         // helpers it has no TypeReference annotation.
         return new ThrowStatement(new ObjectCreateExpression(new PrimitiveType("Error"), args));
      }

      public static AstType CLIArrayFactory()
      {
         return AstTypeFor("System", "CLIArrayFactory");
      }

      public static AstType CLIArray()
      {
         return AstTypeFor("System", "CLIArray");
      }

      public static AstType ByRef()
      {
         return AstTypeFor("cil2as", "ByRef");
      }

      public static AstType ObjectOperations()
      {
         return AstTypeFor("cil2as", "ObjectOperations");
      }

      public static Expression ArrayLiteralWith(IEnumerable<Expression> elements)
      {
         var initializer = new ArrayInitializerExpression();
         initializer.Elements.AddRange(elements);

         return initializer;
      }

      public static AstType SystemType()
      {
         return AstTypeFor("System", "Type");
      }

      public static AstType SystemBoolean()
      {
         return AstTypeFor("System", "Boolean");
      }

      public static AstType SystemDelegate()
      {
         return AstTypeFor("System", "SystemDelegate");
      }

      public static AstType SystemObject()
      {
         return AstTypeFor("System", "Object");
      }

      public static AstType SystemSingle()
      {
         return AstTypeFor("System", "Single");
      }

      public static AstType SystemEnum()
      {
         return AstTypeFor("System", "Enum");
      }

      public static InvocationExpression NewArrayWithElements(Expression elementTypeExpression,
        IEnumerable<Expression> elements)
      {
         // The element type expression is placed before the elements, so it becomes the call's
         // first argument.
         return CLIArrayFactory().Invoke("NewArrayWithElements", elements.Prepend(elementTypeExpression));
      }

      public static InvocationExpression NewArrayWithInitializer(Expression elementType, IEnumerable<Expression> elements)
      {
         // Emits the same NewArrayWithElements call, with the element type as the first argument.
         return CLIArrayFactory().Invoke("NewArrayWithElements", elements.Prepend(elementType));
      }

      public static AstType CLIByteArray()
      {
         return AstTypeFor("System", "CLIByteArray");
      }

      public static AstNode CLIObjectArray()
      {
         return AstTypeFor("System", "CLIObjectArray");
      }
   }
}
