/*
 * Turns up to five arguments into ZPL label text: a Base64 code, an optional Base64 description, a
 * barcode type ("qrcode" by default or "ean13"), and label height and width in cm. The code is
 * checked either as EAN-13 with its check digit or as a 1–80 byte QR payload once CR and LF bytes
 * are removed. Any bad input throws a 422 ApiException. The description becomes text lines under
 * the barcode, and every field is hex-escaped through ^FH_.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;
/// <summary>
/// Base64 text is rejected by length before decoding; a 4096-byte limit allows at most 5464
/// characters. EAN example: for 4006381333931, the first twelve digits weighted 1,3,1,… sum to 89,
/// and (10-9)%10 gives check digit 1. Sizes become floor(80.3×cm) dots, so the defaults of 8 and 4
/// cm give 642 and 321. Text for a 50-byte QR starts at y=200+30*100/60=250. Each ';' item i sits
/// at y+35*i, and skipped "" or "0" items still use up their row. Only the text after the first '='
/// is printed, trimmed.
/// </summary>
internal static class SourceZpl { internal static string Generate(IReadOnlyList<object> args, CancellationToken ct = default) { byte[] Decode(string input,string name,int limit){if(input.Length>((limit+2)/3)*4)throw Bad("Przekroczono limit danych Base64: "+name+".");try{var r=Convert.FromBase64String(input);if(r.Length>limit)throw Bad("Przekroczono limit danych: "+name+".");return r;}catch(FormatException x){throw new ApiException(422,"zpl_base64","PrepareZPL: niepoprawne Base64 pola "+name+".",x);}} ct.ThrowIfCancellationRequested(); if(args.Count<1||args.Count>5)throw Bad("PrepareZPL wymaga kodu Base64 i opcjonalnie opisu Base64, typu, wysokości i szerokości w cm."); var code=Decode(PascalEvaluator.Text(args[0]),"kod",4096).Where(b=>b!=10&&b!=13).ToArray(); string Field(IEnumerable<byte> value)=>string.Concat(value.Select(b=>"_"+b.ToString("X2",CultureInfo.InvariantCulture))); var description=args.Count>1?Decode(PascalEvaluator.Text(args[1]),"opis",32768):[]; var type=args.Count>2?PascalEvaluator.Text(args[2]):"qrcode"; bool ean=type=="ean13"; if(ean){if(code.Length!=13||code.Any(b=>b<48||b>57))throw Bad("EAN-13 wymaga dokładnie 13 cyfr, łącznie z cyfrą kontrolną.");int sum=Enumerable.Range(0,12).Sum(i=>(code[i]-48)*(i%2==0?1:3));if((10-sum%10)%10!=code[12]-48)throw Bad("Niepoprawna cyfra kontrolna EAN-13.");}else if(code.Length<1||code.Length>80)throw Bad("QR wymaga od 1 do 80 bajtów kodu po usunięciu końców wiersza."); decimal LabelSize(int index,decimal fallback){var height=args.Count>index?PascalEvaluator.Number(args[index]):fallback;if(height<.1m||height>100)throw Bad("Rozmiar etykiety musi należeć do zakresu 0,1–100 cm.");return Math.Floor(80.3m*height);} var h=LabelSize(3,8m); var w=LabelSize(4,4m); var zpl=new StringBuilder(); void Line(string text)=>zpl.Append(text).Append('\n'); Line("^XA");Line("^PW"+w.ToString(CultureInfo.InvariantCulture));Line("^LL"+h.ToString(CultureInfo.InvariantCulture));Line("^LH0,0");Line("^LT0");Line("^LS0"); if(ean){Line("^BY3,3,160");Line("^FT20,200");Line("^BEN,160,Y,N");Line("^FH_^FD"+Field(code)+"^FS");} else{Line("^FT40,0");Line("^BQN,2,7");Line("^FH_^FDLA,"+Field(code)+"^FS");} int nextExcessY=ean?290:code.Length<=20?200:code.Length>=80?330:200+(code.Length-20)*100/60; var split=Encoding.Latin1.GetString(description).Split(';'); if(split.Length>256)throw Bad("Opis etykiety przekracza 256 pozycji."); for(var index=0;index<split.Length;index++){ct.ThrowIfCancellationRequested();var value=split[index];if(value!=""&&value!="0"){var marker=value.IndexOf('=');if(marker>=0)value=value[(marker+1)..];value=value.Trim([' ','\t','\n','\r','\0','\v']);Line("^FO40,"+(nextExcessY+35*index).ToString(CultureInfo.InvariantCulture));Line("^A0N,20,20");Line("^FH_^FD"+Field(Encoding.Latin1.GetBytes(value))+"^FS");}} Line("^PQ1");zpl.Append("^XZ"); return zpl.ToString();} private static ApiException Bad(string message)=>new(422,"zpl_arguments",message);}
