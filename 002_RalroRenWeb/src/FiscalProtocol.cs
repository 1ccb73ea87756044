/*
 * Declares fiscal printer contracts: identifying a device at an address, connecting and test
 * printing, printing a sale or reading its confirmation by marker, opening a drawer, exchanging
 * raw bytes, and a factory that returns a driver for a protocol name.
 */
using System;using System.Buffers.Binary;using System.Buffers;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Net.Sockets;using System.Text;using System.Threading;using System.Threading.Tasks;using System.Runtime.CompilerServices;namespace RalroRen.Web.Devices;
internal interface IFiscalDiscoveryDriver{Task<FiscalPrinterIdentity> IdentifyAsync(string address,CancellationToken ct);}
public interface IFiscalDriver:IAsyncDisposable{Task<FiscalConnectionInfo> ConnectAsync(DevicePreferenceValue settings);Task<string> PrintTestAsync(DevicePreferenceValue settings,decimal vatRate);}
internal interface IFiscalSaleDriver{Task<string> ReadSaleConfirmationAsync(DevicePreferenceValue settings,FiscalSale sale,string marker);Task<string> PrintSaleAsync(DevicePreferenceValue settings,FiscalSale sale,string marker,Func<Task> reserve);}
/// <summary>
/// Each call sends one request array and returns one response array.
/// </summary>
public interface IPosnetTransport:IAsyncDisposable{Task<byte[]> ExchangeAsync(byte[] request);}
public interface IFiscalDrawerDriver{Task OpenDrawerAsync(DevicePreferenceValue settings);}
public interface IFiscalDriverFactory{IFiscalDriver Create(string protocol);}
