/*
 * Adds an object pool to a generated struct type and builds references to that pool for other
 * code. IntroduceValueTypePool appends five members to the type: a static Vector `_pool`, a static
 * int `_poolMarker`, a static InstanceFromPool method, an instance CopyFromPool method and a
 * static CleanPool method. InstanceFromPool hands out the instance at the marker and advances the
 * marker. CopyFromPool is built on InstanceFromPool. CleanPool only rewinds the marker to 0, so
 * Vector entries are reused rather than removed. The first time the pool grows it registers
 * CleanPool with ObjectPoolRegistry. IsPoolableStruct decides which types qualify, and
 * InstanceFromPoolMethodFor and CopyFromPoolMethodFor build call targets from the same method-name
 * constants.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using Unity.CecilTools.Extensions;

namespace cil2as.Decompiler.Services
{
   internal class ValueTypePoolBuilder
   {
      /// <summary>
      /// These names are used both for the generated declarations and for the call references built
      /// by PoolMethodFor, so changing one constant changes both sides together.
      /// </summary>
      public const string PoolCleanMethodName = "CleanPool";
      public const string InstanceFromPoolMethodName = "InstanceFromPool";
      public const string CopyFromPoolMethodName = "CopyFromPool";
      private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

      public ValueTypePoolBuilder(PrimitiveTypeBuilder primitiveTypeBuilder)
      {
         _primitiveTypeBuilder = primitiveTypeBuilder;
      }

      /// <summary>
      /// The Vector and marker declarations are created before the methods because InstanceFromPool
      /// and CleanPool build their references from these exact declaration objects.
      /// </summary>
      public void IntroduceValueTypePool(TypeDeclaration typeDeclaration)
      {
         var poolVectorDeclaration = ConstructPoolVector(typeDeclaration);
         typeDeclaration.Members.Add(poolVectorDeclaration);

         var poolMarkerDeclaration = ConstructPoolMarkerField();
         typeDeclaration.Members.Add(poolMarkerDeclaration);

         typeDeclaration.Members.Add(
           ConstructInstanceFromPoolMethod(typeDeclaration, poolVectorDeclaration, poolMarkerDeclaration));

         typeDeclaration.Members.Add(ConstructCopyFromPoolMethod(typeDeclaration));

         typeDeclaration.Members.Add(ConstructPoolCleanMethod(poolMarkerDeclaration));
      }

      /// <summary>
      /// Public and static, so callers reach it through the type name, which is how PoolMethodFor
      /// builds the reference.
      /// </summary>
      private EntityDeclaration ConstructInstanceFromPoolMethod(TypeDeclaration typeDeclaration, FieldDeclaration poolVectorDeclaration, FieldDeclaration poolMarkerDeclaration)
      {
         var instanceFromPoolMethodDeclaration = new MethodDeclaration
         {
            Name = InstanceFromPoolMethodName,
            Body = GetInstanceFromPoolMethodBody(typeDeclaration, poolVectorDeclaration, poolMarkerDeclaration),
            ReturnType = typeDeclaration.Reference(),
            Modifiers = Modifiers.Public | Modifiers.Static
         };

         return instanceFromPoolMethodDeclaration.InCil2AsNamespace();
      }

      /// <summary>
      /// The generated body grows the pool if the marker has reached its end, reads `poolValue =
      /// _pool[_poolMarker]`, advances the marker, resets every instance field and returns
      /// poolValue. The reset is needed because after CleanPool the same object is handed out again
      /// and still holds the values from its previous use.
      /// </summary>
      private BlockStatement GetInstanceFromPoolMethodBody(
       TypeDeclaration typeDeclaration, FieldDeclaration poolVectorDeclaration, FieldDeclaration poolMarkerDeclaration)
      {
         var declarationStatement = new VariableDeclarationStatement(
           ActionScriptAstNodeBuilder.AstTypeFor(typeDeclaration.Definition()),
           "poolValue",
           poolVectorDeclaration.Reference().Indexer(poolMarkerDeclaration.Reference()));

         // "if (_poolMarker >= _pool.length)"
         var ifStatement = new IfElseStatement(
           poolMarkerDeclaration.Reference().GreaterThanOrEqual(poolVectorDeclaration.Reference().Member("length")),
           IncreaseAndRegisterPoolStatement(typeDeclaration, poolVectorDeclaration));

         // The growth check has to run before `_pool[_poolMarker]` is read, so the declaration is
         // built first but added second. Example: on the first call the length and the marker are
         // both 0, so 100 instances are pushed, slot 0 is returned and the marker becomes 1.
         var body = new BlockStatement { Statements = { ifStatement } };
         body.Statements.Add(declarationStatement);

         body.Statements.Add(poolMarkerDeclaration.Reference().Assign(poolMarkerDeclaration.Reference().Plus(1.ToExpression())).ToStatement());

         foreach (var field in typeDeclaration.Fields())
         {
            // Static and const fields belong to the type, not to the pooled instance, so they are
            // left untouched.
            if (field.IsStatic() || field.IsConst())
               continue;

            foreach (var variable in field.Variables)
            {
               // Null is used only as the last resort, when the field has neither a declared
               // initializer nor a FieldDefinition annotation to derive a default from.
               Expression initializer = new NullReferenceExpression();

               if (!variable.Initializer.IsNull)
               {
                  // The initializer is cloned because an AST node can have only one parent, and
                  // the original stays on the field declaration.
                  initializer = variable.Initializer.Clone();
               }
               else if (field.HasAnnotation<FieldDefinition>())
               {
                  var definition = field.Annotation<FieldDefinition>();
                  initializer = DefaultValueBuilder.DefaultValueFor(definition.FieldType);
               }

               body.Statements.Add(declarationStatement.Reference().Member(variable.Name).Assign(initializer).ToStatement());
            }
         }

         body.Statements.Add(new ReturnStatement("poolValue".ToIdentifier()));
         return body;
      }

      /// <summary>
      /// Builds a static field `_pool` of type Vector whose type argument is the declaring type
      /// itself, initialized by constructing that Vector type. The return type is a clone because
      /// vectorType is already attached to the creation expression.
      /// </summary>
      private static FieldDeclaration ConstructPoolVector(TypeDeclaration typeDeclaration)
      {
         var vectorType = new SimpleType("Vector", new[] { ActionScriptAstNodeBuilder.AstTypeFor(typeDeclaration.Definition()) });
         var variableInitializer = new VariableInitializer("_pool", new ObjectCreateExpression(vectorType, null));

         var fieldDeclaration = new FieldDeclaration { ReturnType = vectorType.Clone() };
         fieldDeclaration.Variables.Add(variableInitializer);

         fieldDeclaration.Modifiers = Modifiers.Static;
         return fieldDeclaration.InCil2AsNamespace();
      }

      /// <summary>
      /// After the marker is reset to 0, the next InstanceFromPool calls hand out slots from 0
      /// upward again, reusing the existing instances instead of pushing new ones.
      /// </summary>
      private EntityDeclaration ConstructPoolCleanMethod(FieldDeclaration poolMarkerDeclaration)
      {
         var cleanPoolMethodDeclaration = new MethodDeclaration
         {
            Name = PoolCleanMethodName,
            Body = new BlockStatement { poolMarkerDeclaration.Reference().InCil2AsNamespace().Assign(0.ToExpression()).ToStatement() },
            ReturnType = _primitiveTypeBuilder.Void(),
            Modifiers = Modifiers.Public | Modifiers.Static
         };

         return cleanPoolMethodDeclaration.InCil2AsNamespace();
      }

      private static FieldDeclaration ConstructPoolMarkerField()
      {
         // The marker is the index of the next slot to hand out, which also equals the number
         // handed out since the last CleanPool.
         var fieldDeclaration = new FieldDeclaration { ReturnType = ActionScriptAstNodeBuilder.AstTypeFor("System", "Int32") };
         fieldDeclaration.Variables.Add(new VariableInitializer("_poolMarker", 0.ToExpression()));
         fieldDeclaration.Modifiers = Modifiers.Static;
         return fieldDeclaration.InCil2AsNamespace();
      }

      /// <summary>
      /// The cleaner is registered only while the Vector is still empty. That is true only on the
      /// first growth, because the generated members never remove entries. After that, 100 new
      /// instances are pushed. Example: with the marker at 100 and the length at 100, the length is
      /// not 0, so only the push loop runs and the length becomes 200.
      /// </summary>
      private BlockStatement IncreaseAndRegisterPoolStatement(
        TypeDeclaration typeDeclaration,
        FieldDeclaration poolVectorDeclaration)
      {
         const int initialPoolCapacity = 100;

         var index = "i".ToIdentifier();
         // The same 0 literal serves as the loop start and as the empty-length test. Each use
         // takes its own clone, since a node can sit in only one place in the tree.
         var indexInitializer = 0.ToExpression();
         var declarationStatement = new VariableDeclarationStatement(_primitiveTypeBuilder.Int(), index.ToString(), indexInitializer.Clone());



         return new BlockStatement
         {
            new IfElseStatement(
               poolVectorDeclaration.Reference().InCil2AsNamespace().Member("length").Equal(indexInitializer.Clone()),
               new BlockStatement
               {
                  ActionScriptAstNodeBuilder.AstTypeFor("cil2as", "ObjectPoolRegistry").Member("RegisterPoolCleaner")
                  .Invoke(PoolCleanMethodName.ToIdentifier().InCil2AsNamespace())
                  .ToStatement()
               }),

            new ForStatement
            {
               Initializers = {declarationStatement},
               Condition = declarationStatement.Reference().LessThan(initialPoolCapacity.ToExpression()),
               Iterators = {declarationStatement.Reference().PostIncrement().ToStatement()},
               EmbeddedStatement = new BlockStatement{poolVectorDeclaration.Reference().Invoke("push", PreserveValueTypeSemantics.NewInstanceOf(typeDeclaration))}
            }
         };
      }

      private EntityDeclaration ConstructCopyFromPoolMethod(TypeDeclaration typeDeclaration)
      {
         var copyFromPoolMethodDeclaration = new MethodDeclaration
         {
            Name = CopyFromPoolMethodName,
            Body = GetCopyFromPoolMethodBody(),
            ReturnType = typeDeclaration.Reference(),
            Modifiers = Modifiers.Public
         };

         return copyFromPoolMethodDeclaration.InCil2AsNamespace();
      }

      private static BlockStatement GetCopyFromPoolMethodBody()
      {
         var invocation = InstanceFromPoolMethodName.ToIdentifier().InCil2AsNamespace().Invoke();
         return new BlockStatement
         {
            Statements =
            {
               new ReturnStatement(
                 PreserveValueTypeSemantics.Assign(invocation,"this".ToIdentifier()))
            }
         };
      }

      /// <summary>
      /// A type qualifies only if it is a non-generic struct that is not nested, at any depth,
      /// inside a generic type. For example, a struct nested in `Outer&lt;T&gt;` is rejected
      /// through IsEnclosingTypeGeneric.
      /// </summary>
      public static bool IsPoolableStruct(TypeReference type)
      {
         if (!type.IsStruct())
            return false;

         if (type.IsGenericInstance)
            return false;

         if (type.HasGenericParameters)
            return false;

         if (IsEnclosingTypeGeneric(type))
            return false;

         return true;
      }

      /// <summary>
      /// Walks up the DeclaringType links until one of them is generic or the chain ends at a
      /// top-level type.
      /// </summary>
      static bool IsEnclosingTypeGeneric(TypeReference type)
      {
         var declaringType = type.DeclaringType;
         if (null == declaringType)
            return false;

         if (declaringType.HasGenericParameters)
            return true;

         if (declaringType.IsGenericInstance)
            return true;

         return IsEnclosingTypeGeneric(declaringType);
      }

      public MemberReferenceExpression InstanceFromPoolMethodFor(TypeReference type)
      {
         return PoolMethodFor(type, InstanceFromPoolMethodName);
      }

      public AstNode CopyFromPoolMethodFor(TypeReference type, MemberReferenceExpression memberReferenceExpression)
      {
         return PoolMethodFor(type, CopyFromPoolMethodName);
      }

      /// <summary>
      /// Returns `Type.MethodName`, built from the AST type for the given reference and the given
      /// name constant.
      /// </summary>
      private static MemberReferenceExpression PoolMethodFor(TypeReference type, string methodName)
      {
         return ActionScriptAstNodeBuilder.AstTypeFor(type).Member(methodName).InCil2AsNamespace();
      }
   }
}
