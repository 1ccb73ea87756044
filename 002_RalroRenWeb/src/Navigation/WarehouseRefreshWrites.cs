/*
 * Checks a SQL write made by a Pascal host call and returns silently only for known unit and
 * routine pairs. A few pairs get fixed INSERT, parameter or DELETE shapes. Every other write must
 * be an UPDATE whose SET columns are all listed for that call site and table.
 */
namespace RalroRen.Web.Navigation;
internal static class WarehouseRefreshWrites{
 /// <summary>
 /// Unit and routine are lowercased, so case is ignored. With no active call site both are null and
 /// no pair matches. In the DELETE case only the table token is compared case-sensitively. All
 /// remaining writes need at least five tokens shaped update, table, set.
 /// </summary>
 internal static void Validate(RalroRen.Web.Pascal.PascalExecutionContext context,string sql){var site=context.ActiveHostCallSite;var callSite=(unit:site?.UnitName.ToLowerInvariant(),routine:site?.Routine.ToLowerInvariant());if(callSite==("functions_wspolne","setupdate")&&WarehouseListWrites.ParameterWrite(sql,"dk_updates",["modyf_time","nazwa","data"],true))return;if(callSite==("functions_email","sn2")&&sql.StartsWith("INSERT INTO `dk_messages` ",StringComparison.Ordinal)&&WarehouseListWrites.ParameterWrite(sql,"dk_messages",["add_id_users","add_time","id_o","tytul","tresc","typ","pwtabela","pwidname","pwid","dt_n","dt_p","dt_o","notify"],true))return;var tokens=RalroRen.Web.Forms.PascalDatabaseHost.Tokens(sql,true);if(callSite==("functions_magazyny","oczysc_dk_dokumenty_pr_sprzedaz")&&tokens.Count>3&&tokens[0].Equals("delete",StringComparison.OrdinalIgnoreCase)&&tokens[1].Equals("from",StringComparison.OrdinalIgnoreCase)&&tokens[2]=="dk_dokumenty_prp")return;if(tokens.Count<5||!tokens[0].Equals("update",StringComparison.OrdinalIgnoreCase)||!tokens[2].Equals("set",StringComparison.OrdinalIgnoreCase))throw ScopeFailure();
  // From token 3, each assignment must be an allowed column followed by =, and its value tokens
  // are then skipped. Parenthesis depth is tracked, so only a top-level comma starts the next
  // assignment and a top-level WHERE ends the check. For example, update, dk_dokumenty, set,
  // nrdok_pow, =, x, where from refresh/buttonrefresh passes. An unlisted pair or table gives an
  // empty list, and that throws, as does a write with no top-level WHERE.
  var table=tokens[1].ToLowerInvariant();var allowed=callSite switch{
   ("functions_magazyny","zwrocnajcenymm") when table=="dk_dokumenty_pr" => new[]{ "k_cena_netto","k_cena_brutto"},
   ("refresh","buttonrefresh") when table=="dk_dokumenty_pr" => new[]{ "id_zam_pr"},
   ("refresh","buttonrefresh") when table=="dk_dokumenty" => new[]{ "nrdok_pow"},
   ("functions_napraw","f_odbuduj_iloscpozycji") when table=="dk_dokumenty" => new[]{ "ilosc_pozycji"},
   ("functions_napraw","fgeneruj_dec") when table=="dk_dokumenty_pr" => new[]{ "s_stawka_vat_dec","k_stawka_vat_dec"},
   ("functions_napraw","fnc_popraw_dokumenty_magazynowe") when table=="dk_dokumenty_pr" => new[]{ "stawka_vat","k_stawka_vat","jednostka"},
   ("functions_napraw","fnc_popraw_dokumenty_magazynowe") when table=="dk_dokumenty" => new[]{ "id_opiekun","waluta_kod","data_dokumentu"},
   ("functions_napraw","fnc_popraw_dokumenty_magazynowe") when table=="dk_magazyn" => new[]{ "kodykreskowe","waluta_kod","typ","stawka_vat","k_stawka_vat","cena_brutto","k_cena_brutto"},
   _ => Array.Empty<string>()};var index=3;var expectingField=true;var depth=0;var assignments=0;for(;index<tokens.Count;index++){if(expectingField){if(!allowed.Contains(tokens[index],StringComparer.OrdinalIgnoreCase)||++index>=tokens.Count||tokens[index]!="="){throw ScopeFailure();}expectingField=false;assignments++;continue;}if(tokens[index]=="("){depth++;continue;}if(tokens[index]==")"){depth--;continue;}if(depth==0&&tokens[index]==","){expectingField=true;continue;}if(depth==0&&tokens[index].Equals("where",StringComparison.OrdinalIgnoreCase)){if(assignments>0)return;break;}}throw ScopeFailure();
 }
 /// <summary>
 /// Wraps one diagnostic with code warehouse_refresh_write_scope; the rollback its message mentions
 /// is not performed here.
 /// </summary>
 private static RalroRen.Web.Pascal.PascalRuntimeException ScopeFailure()=>new([new RalroRen.Web.Pascal.PascalDiagnostic("warehouse_refresh_write_scope","Odświeżanie dokumentów nie ma adaptera dla tej zmiany. Transakcja została wycofana.")]);
}
