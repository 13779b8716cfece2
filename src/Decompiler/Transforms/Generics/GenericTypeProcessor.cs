/*
 * Reshapes a generic type declaration so that its type arguments are carried at run time instead
 * of in its name. The name is first replaced by an erased one, and interfaces get nothing more.
 * Other types gain several members: a private System.Type field for the instance type, one static
 * System.GenericTypeParameter field per type parameter, a constructor that takes and stores the
 * instance type, and an Object_GetType override returning it. The field must be added before the
 * constructor and the override, because both look it up by name.
 */
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;

namespace cil2as.Decompiler.Transforms.Generics
{
  internal class GenericTypeProcessor
  {
    private readonly TypeDeclaration _genericType;

    public GenericTypeProcessor(TypeDeclaration genericType)
    {
      _genericType = genericType;
    }

    public void Run()
    {
      EraseGenericName();

      if (IsInterface())
      {
        return;
      }

      IntroduceGenericInstanceTypeField();
      IntroduceFieldsForGenericParameters();
      IntroduceConstructor();
      IntroduceObjectTypeOverride();
    }

    private void EraseGenericName()
    {
      _genericType.Name = NameErasure.ErasedNameFor(_genericType.Definition());
    }

    private bool IsInterface()
    {
      return _genericType.IsInterface();
    }

    void IntroduceConstructor()
    {
      var constructorDeclaration = GenericTypeConstructorInitializing(GenericInstanceTypeField());

      // When the type derives from a generic type, base(genericInstanceType.GetBaseType()) becomes
      // the first statement of the constructor. First() is the single parameter created in
      // GenericTypeConstructorInitializing.
      if (_genericType.IsSubclassOfGenericType())
        constructorDeclaration.Body.InsertFirst(
          new BaseReferenceExpression()
            .Invoke(constructorDeclaration.Parameters.First().Reference().Invoke("GetBaseType")));

      // The constructor goes ahead of all existing members.
      _genericType.Members.InsertFirst(constructorDeclaration);
    }

    private void IntroduceObjectTypeOverride()
    {
      var methodDeclaration = new MethodDeclaration
        {
          Name = "Object_GetType",
          Modifiers = Modifiers.Override,
          ReturnType = SystemType(),
          Body = new BlockStatement { GenericInstanceTypeField().Reference().Return() }
        };

      _genericType.Members.Add(methodDeclaration);
    }

    private FieldDeclaration GenericInstanceTypeField()
    {
      return _genericType.FieldByName("$$genericInstanceType");
    }

    private void IntroduceFieldsForGenericParameters()
    {
      // Positions count from zero in declaration order. So Pair<K, V> gains private static
      // readonly fields K = new System.GenericTypeParameter(0, "K") and V = new
      // System.GenericTypeParameter(1, "V").
      var genericParameterPosition = 0;
      foreach (var p in _genericType.TypeParameters)
        _genericType.Members.Add(
          FieldDeclarationForTypeParameter(genericParameterPosition++, p));
    }

    private void IntroduceGenericInstanceTypeField()
    {
      _genericType.Members.Add(NewSystemTypeField("$$genericInstanceType"));
    }

    static ConstructorDeclaration GenericTypeConstructorInitializing(FieldDeclaration genericInstanceTypeField)
    {
      var genericInstanceType = new ParameterDeclaration { Type = SystemType(), Name = "genericInstanceType" };
      // The constructor has exactly one parameter, genericInstanceType, and its body assigns it to
      // the $$genericInstanceType field.
      return new ConstructorDeclaration
               {
                 Parameters = { genericInstanceType },
                 Body = new BlockStatement { genericInstanceTypeField.Assign(genericInstanceType.Reference()).ToStatement() }
               };
    }

    static FieldDeclaration FieldDeclarationForTypeParameter(int genericParameterPosition, TypeParameterDeclaration p)
    {
      var fieldDeclaration = new FieldDeclaration { ReturnType = SystemGenericTypeParameter() };
      fieldDeclaration.Variables.Add(new VariableInitializer(p.Name, GenericParameterCreation(genericParameterPosition, p.Name)));
      fieldDeclaration.Modifiers = Modifiers.Private | Modifiers.Readonly | Modifiers.Static;
      return fieldDeclaration;
    }

    static FieldDeclaration NewSystemTypeField(string fieldName)
    {
      var field = new FieldDeclaration { ReturnType = SystemType() };
      // The field is declared without an initializer; only the generated constructor sets it.
      field.Variables.Add(new VariableInitializer(fieldName, null));
      field.Modifiers = Modifiers.Private;
      return field;
    }

    static ObjectCreateExpression GenericParameterCreation(int genericParameterPosition, string name)
    {
      return new ObjectCreateExpression(
        SystemGenericTypeParameter(),
        genericParameterPosition.ToExpression(), name.ToExpression());
    }

    static AstType SystemGenericTypeParameter()
    {
      return ActionScriptAstNodeBuilder.AstTypeFor("System", "GenericTypeParameter");
    }

    static AstType SystemType()
    {
      return ActionScriptAstNodeBuilder.SystemType();
    }
  }
}
