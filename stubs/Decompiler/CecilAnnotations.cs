// Part of the stand-in for the old ICSharpCode.Decompiler API (DecompilerContext, Ast, ILAst), which
// ICSharpCode.Decompiler 10.1 no longer has: gives a syntax tree decompiled by 10.1 the Mono.Cecil
// annotations that the old decompiler put on its nodes.
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.Decompiler.CSharp;
using ICSharpCode.Decompiler.CSharp.Resolver;
using ICSharpCode.Decompiler.CSharp.Syntax;
using ICSharpCode.Decompiler.IL;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.Decompiler.Semantics;
using ICSharpCode.Decompiler.TypeSystem;
using Mono.Cecil;
using ILVariable = ICSharpCode.Decompiler.ILAst.ILVariable;

namespace ICSharpCode.Decompiler.Ast
{
	/// <summary>
	/// Reads what 10.1 left on each node (its resolve result and the IL instructions it came from)
	/// and adds the Cecil definition of each declaration, the Cecil reference of each type, member
	/// access and call, the variable of each local or parameter, the type of each expression and
	/// the IL ranges of each statement and expression.
	/// </summary>
	internal class CecilAnnotations
	{
		private readonly CecilReferences _references;
		private readonly Dictionary<IL.ILVariable, ILVariable> _variables = new Dictionary<IL.ILVariable, ILVariable>();

		public CecilAnnotations(ModuleDefinition module)
		{
			_references = new CecilReferences(module);
		}

		/// <summary>
		/// Also drops the parentheses 10.1 puts in, as the old decompiler's tree had none: the
		/// output writes them where they are needed.
		/// </summary>
		public void AddTo(AstNode root)
		{
			foreach (var node in root.DescendantsAndSelf)
				Annotate(node);
			foreach (var memberType in root.Descendants.OfType<MemberType>().ToList())
				DropNamespaceOf(memberType);
			foreach (var parenthesized in root.Descendants.OfType<ParenthesizedExpression>().ToList())
				parenthesized.ReplaceWith(parenthesized.Expression.Detach());
		}

		/// <summary>
		/// The old decompiler wrote a type by its own name, and only a nested type as a member of
		/// its declaring type; 10.1 qualifies each type with its namespace.
		/// </summary>
		private static void DropNamespaceOf(MemberType memberType)
		{
			var type = memberType.Annotation<TypeReference>();
			if (type == null || type.IsNested)
				return;
			var simpleType = new SimpleType(memberType.MemberName);
			foreach (var typeArgument in memberType.TypeArguments.ToList())
				simpleType.TypeArguments.Add(typeArgument.Detach());
			simpleType.CopyAnnotationsFrom(memberType);
			memberType.ReplaceWith(simpleType);
		}

		private void Annotate(AstNode node)
		{
			if (node is EntityDeclaration)
				AddDefinition(node);
			else if (node is ParameterDeclaration)
				AddParameterDefinition((ParameterDeclaration) node);
			else if (node is AstType)
				AddTypeReference(node);
			else if (node is ConstructorInitializer)
				AddMethodReference(node, node.Annotation<InvocationResolveResult>());

			var expression = node as Expression;
			if (expression != null)
			{
				AddMemberReferences(expression);
				AddVariable(expression);
				AddTypeInformation(expression);
			}
			if (node is NullReferenceExpression)
				AddNullableTypeInformation((NullReferenceExpression) node);
			if (node is Expression || node is Statement)
				AddILRanges(node);
		}

		/// <summary>
		/// 10.1 leaves a user-defined conversion unwritten, or writes it as a cast; the old
		/// decompiler wrote the call of its operator method (Point.op_Implicit(p)), as for the
		/// nodes of the tree annotated by AddTo.
		/// </summary>
		public void WriteConversionsAsCalls(AstNode root)
		{
			foreach (var expression in root.Descendants.OfType<Expression>().ToList())
			{
				var conversion = ConversionOf(expression);
				if (conversion == null || !conversion.Conversion.IsUserDefined)
					continue;
				var method = _references.OperandFor<MethodReference>(InstructionsAround(expression), conversion.Conversion.Method.Name) ?? _references.MethodReferenceFor(conversion.Conversion.Method);
				var call = new InvocationExpression(new MemberReferenceExpression(new TypeReferenceExpression(TypeNodeFor(method.DeclaringType)), method.Name));
				call.AddAnnotation(method);
				call.AddAnnotation(new TypeInformation(method.ReturnType));
				var cast = expression as CastExpression;
				expression.ReplaceWith(call);
				call.Arguments.Add(cast != null ? cast.Expression.Detach() : expression);
			}
		}

		/// <summary>
		/// The conversion 10.1 noted on the expression: an implicit one in its own annotation, an
		/// explicit one (a cast) as its resolve result.
		/// </summary>
		private static ConversionResolveResult ConversionOf(Expression expression)
		{
			var implicitConversion = expression.Annotation<ImplicitConversionAnnotation>();
			return implicitConversion != null ? implicitConversion.ConversionResolveResult : expression.Annotation<ResolveResult>() as ConversionResolveResult;
		}

		private static AstType TypeNodeFor(TypeReference type)
		{
			var node = type.IsNested ? (AstType) new MemberType(TypeNodeFor(type.DeclaringType), type.Name) : new SimpleType(type.Name);
			node.AddAnnotation(type);
			return node;
		}

		/// <summary>
		/// A null that stands for a value of a nullable type, converted or cast to it, has that
		/// type, as the old decompiler's null for default(T?) had.
		/// </summary>
		private void AddNullableTypeInformation(NullReferenceExpression expression)
		{
			var conversion = ConversionOf(expression);
			var cast = expression.Parent as CastExpression;
			var target = conversion != null ? conversion.Type : cast != null ? cast.Annotation<ResolveResult>()?.Type : null;
			if (target != null && NullableType.IsNullable(target))
				expression.AddAnnotation(new TypeInformation(_references.TypeReferenceFor(target)));
		}

		private void AddDefinition(AstNode declaration)
		{
			var entity = SymbolOf(declaration) as IEntity;
			AddAnnotation(declaration, _references.DefinitionFor(entity));
		}

		/// <summary>
		/// A parameter of a lambda or an anonymous method belongs to the method the compiler made of
		/// it; any other is found by its position among the parameters of its declaration.
		/// </summary>
		private void AddParameterDefinition(ParameterDeclaration declaration)
		{
			var variable = declaration.Annotation<ILVariableResolveResult>();
			if (variable != null)
			{
				AddAnnotation(declaration, ParameterFor(variable.Variable));
				return;
			}
			var parameters = ParametersOf(declaration.Parent);
			var index = declaration.Parent.GetChildrenByRole(Roles.Parameter).ToList().IndexOf(declaration);
			if (parameters != null && index >= 0 && index < parameters.Count)
				AddAnnotation(declaration, parameters[index]);
		}

		private static IList<ParameterDefinition> ParametersOf(AstNode declaration)
		{
			var method = declaration.Annotation<MethodDefinition>();
			if (method != null)
				return method.Parameters;
			var property = declaration.Annotation<PropertyDefinition>();
			return property != null ? property.Parameters : null;
		}

		private ParameterDefinition ParameterFor(IL.ILVariable variable)
		{
			if (variable.Kind != VariableKind.Parameter || variable.Index == null || variable.Index < 0 || variable.Function == null)
				return null;
			var method = _references.DefinitionFor(variable.Function.Method) as MethodDefinition;
			return method != null && variable.Index < method.Parameters.Count ? method.Parameters[variable.Index.Value] : null;
		}

		/// <summary>
		/// A named generic type carries its generic definition, as the old decompiler's did; its
		/// type arguments are nodes of their own.
		/// </summary>
		private void AddTypeReference(AstNode type)
		{
			var resolveResult = type.Annotation<TypeResolveResult>();
			if (resolveResult == null)
				return;
			var reference = _references.TypeReferenceFor(resolveResult.Type);
			var instance = reference as GenericInstanceType;
			AddAnnotation(type, instance != null && (type is SimpleType || type is MemberType) ? instance.ElementType : reference);
		}

		private void AddMemberReferences(Expression expression)
		{
			var resolveResult = expression.Annotation<ResolveResult>();
			if (expression is InvocationExpression || expression is ObjectCreateExpression)
				AddMethodReference(expression, resolveResult as InvocationResolveResult);
			else if (expression is BinaryOperatorExpression || expression is UnaryOperatorExpression || expression is AssignmentExpression)
				AddOperatorMethodReference(expression, resolveResult);
			else if (resolveResult is MemberResolveResult)
				AddMemberAccess(expression, ((MemberResolveResult) resolveResult).Member);
			else if (resolveResult is MethodGroupResolveResult)
				AddMethodGroupReference(expression, (MethodGroupResolveResult) resolveResult);
		}

		private void AddMethodReference(AstNode node, InvocationResolveResult invocation)
		{
			if (invocation != null)
				AddAnnotation(node, _references.OperandFor<MethodReference>(InstructionsAround(node), invocation.Member.Name));
		}

		/// <summary>
		/// Only an operator that calls a user-defined operator method gets that method; a string
		/// concatenation or a built-in operator gets none.
		/// </summary>
		private void AddOperatorMethodReference(Expression expression, ResolveResult resolveResult)
		{
			var operatorResult = resolveResult as OperatorResolveResult;
			var invocation = resolveResult as InvocationResolveResult;
			var method = operatorResult != null ? operatorResult.UserDefinedOperatorMethod : invocation != null ? invocation.Member as IMethod : null;
			if (method != null && method.IsOperator)
				AddAnnotation(expression, _references.OperandFor<MethodReference>(InstructionsAround(expression), method.Name));
		}

		/// <summary>
		/// A property, indexer or event access carries its definition first, then its accessor: the
		/// setter (or add or remove) where it is assigned to, else the getter.
		/// </summary>
		private void AddMemberAccess(Expression expression, IMember member)
		{
			var field = member as IField;
			if (field != null)
			{
				AddAnnotation(expression, _references.OperandFor<FieldReference>(InstructionsAround(expression), field.Name));
				return;
			}
			var property = member as IProperty;
			if (property != null)
			{
				AddAnnotation(expression, _references.DefinitionFor(property));
				var accessor = IsAssignedTo(expression) ? property.Setter : property.Getter;
				if (accessor != null)
					AddAnnotation(expression, _references.OperandFor<MethodReference>(InstructionsAround(expression), accessor.Name) ?? _references.MethodReferenceFor(accessor));
				return;
			}
			var @event = member as IEvent;
			if (@event != null)
			{
				var definition = _references.DefinitionFor(@event) as EventDefinition;
				AddAnnotation(expression, definition);
				if (definition != null)
					AddAnnotation(expression, IsRemovedFrom(expression) ? definition.RemoveMethod : definition.AddMethod);
			}
		}

		/// <summary>
		/// The method a delegate is made of is the operand of the ldftn within the delegate
		/// creation.
		/// </summary>
		private void AddMethodGroupReference(Expression expression, MethodGroupResolveResult methodGroup)
		{
			var instructions = InstructionsAround(expression).SelectMany(i => i.Descendants);
			AddAnnotation(expression, _references.OperandFor<MethodReference>(instructions, methodGroup.MethodName));
		}

		/// <summary>
		/// One ILVariable stands for each local or parameter, shared by all its identifiers.
		/// </summary>
		private void AddVariable(Expression expression)
		{
			var resolveResult = expression.Annotation<ILVariableResolveResult>();
			if (!(expression is IdentifierExpression) || resolveResult == null)
				return;

			ILVariable variable;
			if (!_variables.TryGetValue(resolveResult.Variable, out variable))
			{
				variable = VariableFor(resolveResult.Variable);
				_variables.Add(resolveResult.Variable, variable);
			}
			expression.AddAnnotation(variable);
		}

		private ILVariable VariableFor(IL.ILVariable variable)
		{
			var parameter = ParameterFor(variable);
			return new ILVariable
			{
				OriginalParameter = parameter,
				Type = parameter != null ? parameter.ParameterType : _references.TypeReferenceFor(variable.Type)
			};
		}

		/// <summary>
		/// The type of the expression itself, before any implicit conversion 10.1 noted on it; a
		/// type written as an expression has none, a lambda has the delegate type it is made for.
		/// </summary>
		private void AddTypeInformation(Expression expression)
		{
			var resolveResult = expression.Annotation<ResolveResult>();
			if (resolveResult == null || expression is TypeReferenceExpression)
				return;

			var conversion = resolveResult as ConversionResolveResult;
			var type = conversion != null && !(expression is CastExpression) ? conversion.Input.Type : resolveResult.Type;
			var lambda = expression.Annotation<ILFunction>();
			if (lambda != null && lambda.DelegateType != null)
				type = lambda.DelegateType;
			if (type.Kind == TypeKind.Unknown || type.Kind == TypeKind.Null || type.Kind == TypeKind.None)
				return;

			var reference = _references.TypeReferenceFor(type);
			if (reference != null)
				expression.AddAnnotation(new TypeInformation(reference));
		}

		/// <summary>
		/// The IL the node and its descendants were decompiled from, adjoining ranges joined,
		/// leaving out the bodies of nested lambdas and anonymous methods, which come from other
		/// methods.
		/// </summary>
		private static void AddILRanges(AstNode node)
		{
			var ranges = new List<ILRange>();
			var intervals = SelfAndDescendantsInSameMethod(node)
				.SelectMany(InstructionsOf)
				.SelectMany(i => i.ILRanges)
				.Where(r => r.End > r.Start)
				.OrderBy(r => r.Start);
			foreach (var interval in intervals)
			{
				var last = ranges.LastOrDefault();
				if (last != null && interval.Start <= last.To + 1)
					ranges[ranges.Count - 1] = new ILRange(last.From, System.Math.Max(last.To, interval.InclusiveEnd));
				else
					ranges.Add(new ILRange(interval.Start, interval.InclusiveEnd));
			}
			if (ranges.Count > 0)
				node.AddAnnotation(ranges);
		}

		private static IEnumerable<AstNode> SelfAndDescendantsInSameMethod(AstNode node)
		{
			var children = IsFunction(node) ? Enumerable.Empty<AstNode>() : node.Children.Where(c => !IsFunction(c));
			return new[] { node }.Concat(children.SelectMany(SelfAndDescendantsInSameMethod));
		}

		private static bool IsFunction(AstNode node)
		{
			return node is LambdaExpression || node is AnonymousMethodExpression;
		}

		private static IEnumerable<ILInstruction> InstructionsOf(AstNode node)
		{
			return node.Annotations.OfType<ILInstruction>().Where(i => !(i is ILFunction));
		}

		/// <summary>
		/// 10.1 puts some instructions on the parent rather than on the node: the store into a
		/// field, the call of a setter or event accessor (on the assignment), the call of a struct
		/// constructor (on the store of the new value).
		/// </summary>
		private static IEnumerable<ILInstruction> InstructionsAround(AstNode node)
		{
			var instructions = InstructionsOf(node);
			return node.Parent != null ? instructions.Concat(InstructionsOf(node.Parent)) : instructions;
		}

		private static bool IsAssignedTo(Expression expression)
		{
			return expression.Role == AssignmentExpression.LeftRole && expression.Parent is AssignmentExpression;
		}

		private static bool IsRemovedFrom(Expression expression)
		{
			return IsAssignedTo(expression) && ((AssignmentExpression) expression.Parent).Operator == AssignmentOperatorType.Subtract;
		}

		private static ISymbol SymbolOf(AstNode node)
		{
			var member = node.Annotation<MemberResolveResult>();
			if (member != null)
				return member.Member;
			var type = node.Annotation<TypeResolveResult>();
			return type != null ? type.Type.GetDefinition() : null;
		}

		private static void AddAnnotation(AstNode node, object annotation)
		{
			if (annotation != null)
				node.AddAnnotation(annotation);
		}
	}
}
