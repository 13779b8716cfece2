/*
 * Rewrites static fields declared on generic types so that each generic instantiation keeps its
 * own value. The declared field type becomes System.TypeLocalVariable. It is built from a
 * generator delegate that recomputes the original initializer for a given instance type, or from
 * null when there is none. Reads of such a field become ValueFor(typeof(T)) calls and writes
 * become SetValueFor(typeof(T), value) calls, where T is the type written before the field name.
 * References are recognised by the FieldReference annotation on the expression.
 */
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Generics
{
  class EraseStaticFieldsOfGenericTypeDefinitions : ErrorLoggingDepthFirstAstTransform
  {
    private readonly TypeInference _typeInference;
    private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

    public EraseStaticFieldsOfGenericTypeDefinitions(TypeInference typeInference, PrimitiveTypeBuilder primitiveTypeBuilder)
    {
      _typeInference = typeInference;
      _primitiveTypeBuilder = primitiveTypeBuilder;
    }

    /// <summary>
    /// Matching declarations are rewritten in place and returned without further traversal; all
    /// other fields go through the normal visit.
    /// </summary>
    public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
    {
      if (IsStaticFieldOfGenericType(fieldDeclaration))
      {
        TransformFieldIntoTypeLocalVariable(fieldDeclaration);
        return null;
      }

      return base.VisitFieldDeclaration(fieldDeclaration, data);
    }

    public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
    {
      base.VisitMemberReferenceExpression(memberReferenceExpression, data);

      if (IsReferenceToStaticFieldOfGenericType(memberReferenceExpression))
      {
        ReplaceFieldReferenceByValueForInvocation(memberReferenceExpression);
      }

      return null;
    }

    public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
    {
      if (IsReferenceToStaticFieldOfGenericType(assignmentExpression.Left))
      {
        // A compound assignment becomes field = field op value, so the field is read too.
        if (assignmentExpression.Operator != AssignmentOperatorType.Assign)
          assignmentExpression.Right = new BinaryOperatorExpression(assignmentExpression.Left.Clone(), BinaryOperator.ForAssignmentOperator(assignmentExpression.Operator), assignmentExpression.Right.Detach()).WithAnnotations(assignmentExpression);
        // Right is visited and Left is not, because a visited Left would already be a ValueFor
        // read and could no longer become the SetValueFor target. In the compound case the cloned
        // field inside Right is a read. So Box<T>.n += 1 becomes
        // Box<T>.n.SetValueFor(typeof(Box<T>), Box<T>.n.ValueFor(typeof(Box<T>)) + 1), with the
        // read possibly wrapped in a cast.
        assignmentExpression.Right.AcceptVisitor(this, data);
        ReplaceAssignmentBySetValueForInvocation(assignmentExpression);

        return null;
      }

      return base.VisitAssignmentExpression(assignmentExpression, data);
    }

    private void ReplaceFieldReferenceByValueForInvocation(MemberReferenceExpression fieldReferenceExpression)
    {
      var valueReference = ValueForInvocationFor(fieldReferenceExpression);
   
      var type = _typeInference.TypeOf(fieldReferenceExpression);
      // The ValueFor result is cast to the field's inferred type, except when inference returns
      // null or a generic parameter; in those cases it is left uncast.
      if (type != null && !type.IsGenericParameter)
        valueReference = valueReference.CastTo(type);

      fieldReferenceExpression.ReplaceWith(valueReference);
    }

    private static Expression ValueForInvocationFor(MemberReferenceExpression fieldReferenceExpression)
    {
      // The cloned field reference is the receiver, so Box<int>.count becomes
      // Box<int>.count.ValueFor(typeof(Box<int>)).
      return fieldReferenceExpression.Clone().Invoke("ValueFor", GenericTypeExpressionFor(fieldReferenceExpression));
    }

    private static void ReplaceAssignmentBySetValueForInvocation(AssignmentExpression assignmentExpression)
    {
      var left = (MemberReferenceExpression) assignmentExpression.Left;
      assignmentExpression.ReplaceWith(
        left
          .Detach()
          .Invoke("SetValueFor", GenericTypeExpressionFor(left), assignmentExpression.Right.Detach()));
    }

    private static Expression GenericTypeExpressionFor(MemberReferenceExpression fieldReferenceExpression)
    {
      // Requires the field to be accessed through a type name such as Box<T>.count, and that
      // written type, type arguments included, becomes the typeof operand. Any other target form
      // throws InvalidCastException.
      return new TypeOfExpression(((TypeReferenceExpression) fieldReferenceExpression.Target).Type.Clone());
    }

    bool IsReferenceToStaticFieldOfGenericType(Expression expression)
    {
      FieldReference fieldReference = expression.Annotation<FieldReference>();

      // Fields declared outside the processed module may resolve to null, which counts as no such
      // field.
      return fieldReference != null && IsStaticFieldOfGenericType(fieldReference.Resolve());
    }

    private static bool IsStaticFieldOfGenericType(FieldDeclaration fieldDeclaration)
    {
      var definition = fieldDeclaration.Definition();
      return definition != null && IsStaticFieldOfGenericType(definition);
    }

    private static bool IsStaticFieldOfGenericType(FieldDefinition definition)
    {
      return definition != null && definition.IsStatic && definition.DeclaringType.HasGenericParameters;
    }

    private void TransformFieldIntoTypeLocalVariable(FieldDeclaration fieldDeclaration)
    {
      // Single() throws when one declaration declares several variables, such as static int a, b;.
      var variableInitializer = fieldDeclaration.Variables.Single();
      variableInitializer.Initializer = TypeLocalVariableInitializerFor(variableInitializer);
      // Only the declared type changes, and modifiers such as static are kept.
      fieldDeclaration.ReturnType = TypeLocalVariable();
    }

    private Expression TypeLocalVariableInitializerFor(VariableInitializer variableInitializer)
    {
      return new ObjectCreateExpression(
        TypeLocalVariable(),
        DefaultGeneratorFor(variableInitializer.Initializer));
    }

    Expression DefaultGeneratorFor(Expression initializer)
    {
      if (initializer.IsNull)
        return Null();

      return AnonymousMethodGenerator(initializer);
    }

    CastExpression AnonymousMethodGenerator(Expression initializer)
    {
      // For static int n = 5 this yields (Object)delegate(Type $$genericInstanceType) { return 5;
      // }, with the original initializer cloned into the return statement.
      return new AnonymousMethodExpression(
               new BlockStatement {initializer.Clone().Return()},
               GenericInstanceTypeParameter()
             ).CastTo(Object());
    }

    static ParameterDeclaration GenericInstanceTypeParameter()
    {
      return new ParameterDeclaration { Type = SystemType(), Name = "$$genericInstanceType" };
    }

    AstType Object()
    {
      return _primitiveTypeBuilder.Object();
    }

    static AstType SystemType()
    {
      return ActionScriptAstNodeBuilder.SystemType();
    }

    private static AstType TypeLocalVariable()
    {
      return ActionScriptAstNodeBuilder.AstTypeFor("System", "TypeLocalVariable");
    }

    static NullReferenceExpression Null()
    {
      return new NullReferenceExpression();
    }
  }
}
