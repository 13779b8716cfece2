/*
 * Generates the body of an extern constructor that writes this into memory and passes it to a
 * native internal call. It declares an int argsPtr and appends the statements MemoryWriteReference
 * produces for this and the declaring type. It then adds a call to the UnityNative function named
 * by ICallNamingConventions for the constructor's MethodDefinition annotation, passing argsPtr.
 * Only after that does it set argsPtr's initializer from the current stack pointer.
 */
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Marshalling
{
  internal class ExternConstructorBodyBuilder : MarshallingBuilderBase
  {
    const string ArgsPtrVariableName = "argsPtr";
    private readonly ConstructorDeclaration _constructorDeclaration;

    /// <summary>
    /// This holds the offset state that the base class reaches through UppReplaceMemoryBuilder.
    /// BodyFor creates a new builder for every constructor, so that state starts over each time.
    /// </summary>
    private readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ArgsPtrVariableName);

    public ExternConstructorBodyBuilder(
      ConstructorDeclaration constructorDeclaration,
      PrimitiveTypeBuilder primitiveTypeBuilder)
      : base(primitiveTypeBuilder)
    {
      _constructorDeclaration = constructorDeclaration;
    }

    protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder
    {
      get { return _uppReplaceMemoryBuilder; }
    }

    protected override string UniqueVariableName()
    {
      return _constructorDeclaration.UniqueName();
    }

    public static BlockStatement BodyFor(
      ConstructorDeclaration constructorDeclaration,
      PrimitiveTypeBuilder primitiveTypeBuilder)
    {
      return new ExternConstructorBodyBuilder(constructorDeclaration, primitiveTypeBuilder).Build();
    }

    BlockStatement Build()
    {
      var statement = new BlockStatement();

      var argsPtrDeclaration = IntVariableDeclaration(ArgsPtrVariableName, null);
      statement.Add(argsPtrDeclaration);

      var writeReferences =
        MemoryWriteReference(new ThisReferenceExpression(), _constructorDeclaration.DeclaringType().Definition());
      foreach (var writeReference in writeReferences)
        statement.Add(writeReference);

      statement.Add(
        UnityNative(ICallNamingConventions.ICallNameFor(MethodDefinition))
          .Invoke(ArgsPtrVariableName.ToIdentifier())
          .ToStatement());

      SetArgsPtrInitializer(argsPtrDeclaration, CurrentStackPointer());

      return statement;
    }

    private void SetArgsPtrInitializer(VariableDeclarationStatement argsPtrDeclaration, Expression stackPtr)
    {
      // The initializer is set last because it depends on the offset left by the generated writes.
      // With a pending pointer increment, argsPtr starts CurrentOffset below the stack pointer;
      // otherwise it starts at the stack pointer.
      argsPtrDeclaration.Variables.Single().Initializer =
        UppReplaceMemoryBuilder.HasOutstandingPtrIncrement
          ? stackPtr.Minus(UppReplaceMemoryBuilder.CurrentOffset)
          : stackPtr;
    }

    MethodDefinition MethodDefinition
    {
      get { return _constructorDeclaration.Annotation<MethodDefinition>(); }
    }
  }
}
