/*
 * Produces class names that are legal ActionScript identifiers. Names that clash with the
 * built-ins Object, Math, Array or String get a leading underscore. Any other name is erased and
 * then passed through Fix, which keeps letters, digits, '$', '.' and '_' and rewrites every other
 * character.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
   internal static class ActionScriptIdentifiers
   {
      private static readonly HashSet<string> BuiltinTypeNames = new HashSet<string>() {"Object", "Math", "Array", "String"};

      public static string ValidActionScriptClassNameFor(TypeReference type)
      {
         // The built-in test uses the plain Name, so a type with a built-in name comes back as
         // `_Name` without erasure or Fix.
         return IsBuiltinTypeName(type.Name) ? MapBuiltinTypeName(type.Name) : Fix(NameErasure.ErasedNameFor(type));
      }

      public static string TryToMapBuiltinTypeName(string candidateTypeName)
      {
         return IsBuiltinTypeName(candidateTypeName) ? MapBuiltinTypeName(candidateTypeName) : candidateTypeName;
      }

      static string MapBuiltinTypeName(string candidateTypeName)
      {
         return "_" + candidateTypeName;
      }

      public static bool IsBuiltinTypeName(string candidateTypeName)
      {
         return BuiltinTypeNames.Contains(candidateTypeName);
      }

      public static string Fix(string identifier)
      {
         var sb = new System.Text.StringBuilder(identifier.Length);
         foreach (var ch in identifier)
         {
            if (IsValidIdentifierCharacter(ch))
               sb.Append(ch);
            else
               sb.Append(Encode(ch));
         }

         return sb.ToString();
      }

      private static bool IsValidIdentifierCharacter(char ch)
      {
         return char.IsLetterOrDigit(ch) || ch == '$' || ch == '.' || ch == '_';
      }

      /// <summary>
      /// '&lt;' and '&gt;' become '_', '`' becomes '$', and any other character becomes its
      /// uppercase hex code without padding. For example, "List`1" gives "List$1", "&lt;&gt;c"
      /// gives "__c" and '-' gives "2D".
      /// </summary>
      private static string Encode(char ch)
      {
         switch (ch)
         {
            case '<':
               return "_";
            case '>':
               return "_";
            case '`':
               return "$";
         }

         return string.Format("{0:X}", (int)ch);
      }
   }
}
