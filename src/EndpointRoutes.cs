/*
 * Keeps a per-network history of which server addresses worked, saved as JSON. NetworkKey names
 * the current network, Rank orders candidate addresses from that network's history, and Record
 * updates the history after each attempt and rewrites the file. At most 64 networks with 16
 * addresses each are kept.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Net;using System.Net.NetworkInformation;using System.Net.Sockets;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Threading.Tasks;namespace PelriRex.Client{
sealed class EndpointRoutes{//This cache reorders known server endpoints per network.
 sealed record Route(string Address,DateTimeOffset Success,DateTimeOffset RetryAfter);string _path;OrderedDictionary<string,List<Route>> _routes=new();
 /// <summary>
 /// A missing, unreadable or malformed file leaves the cache empty; loading applies the same caps
 /// as Record.
 /// </summary>
 public EndpointRoutes(string? path=null){_path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelriRex","endpoint-routes.json");try{var loaded=JsonSerializer.Deserialize<Dictionary<string,List<Route>>>(File.ReadAllText(_path));if(loaded!=null)foreach(var item in loaded.Take(64))_routes[item.Key]=item.Value.Take(16).ToList();}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException){}}
 /// <summary>
 /// Sorting the parts before hashing keeps the key stable whatever order the interfaces are listed
 /// in.
 /// </summary>
 public static string NetworkKey(AppConfig config){var material=new List<string>{config.Host.ToLowerInvariant(),config.ServerPublicKey};try{foreach(var nic in NetworkInterface.GetAllNetworkInterfaces().Where(a=>a.OperationalStatus==OperationalStatus.Up&&a.NetworkInterfaceType is not(NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)))foreach(var gateway in nic.GetIPProperties().GatewayAddresses.Where(g=>g.Address.AddressFamily==AddressFamily.InterNetwork&&!g.Address.Equals(IPAddress.Any)))material.Add(nic.Id+":"+gateway.Address);}catch(NetworkInformationException){}return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|",material.Order(StringComparer.Ordinal)))));}
 /// <summary>
 /// Addresses still in their retry window sort last, then the most recent success comes first;
 /// unseen addresses count as never successful, and the stable sort keeps input order for ties.
 /// </summary>
 public IPAddress[] Rank(string network,IEnumerable<IPAddress> candidates,DateTimeOffset now){_routes.TryGetValue(network,out var routes);var avoid=(IPAddress ip)=>routes?.FirstOrDefault(r=>r.Address==ip.ToString());return candidates.Distinct().OrderBy(ip=>avoid(ip)?.RetryAfter>now?1:0).ThenByDescending(ip=>avoid(ip)?.Success??DateTimeOffset.MinValue).Take(16).ToArray();}
 /// <summary>
 /// A failure keeps the old success time and blocks the address for two minutes. Re-adding moves
 /// the entry to the end, so index 0 is the least recently recorded entry, while networks are
 /// evicted in insertion order. Writing a temporary file and then moving it avoids leaving a
 /// half-written file.
 /// </summary>
 public void Record(string network,IPAddress address,bool success,DateTimeOffset now){if(!_routes.TryGetValue(network,out var routes)){_routes[network]=routes=new();}var old=routes.FirstOrDefault(r=>r.Address==address.ToString());routes.RemoveAll(r=>r.Address==address.ToString());routes.Add(new(address.ToString(),success?now:old?.Success??DateTimeOffset.MinValue,success?DateTimeOffset.MinValue:now.AddMinutes(2)));if(routes.Count>16)routes.RemoveAt(0);while(_routes.Count>64)_routes.Remove(_routes.Keys.First());try{Directory.CreateDirectory(Path.GetDirectoryName(_path)!);var tmp=_path+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(_routes));File.Move(tmp,_path,true);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}}}}
