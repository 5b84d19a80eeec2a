/// <summary>
/// Static string constants holding five test achievement IDs, named achievement_test_achievement_1
/// through achievement_test_achievement_5.
/// </summary>
public static class GPGSIds { 
 public const string achievement_test_achievement_2 = "ACHIEVEMENT_ID_2"; 
 public const string achievement_test_achievement_3 = "ACHIEVEMENT_ID_3"; 
 public const string achievement_test_achievement_4 = "ACHIEVEMENT_ID_4"; 
 public const string achievement_test_achievement_5 = "ACHIEVEMENT_ID_5"; 
 public const string achievement_test_achievement_1 = "ACHIEVEMENT_ID_1"; 
} 
