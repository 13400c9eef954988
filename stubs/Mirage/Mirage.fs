// Stand-in for the Mirage mod (qwbarch.Mirage): the two components MirageVoces finds by reflection,
// under the nested names its F# modules compile to.
namespace Mirage.Unity

open System.IO
open System.Threading.Tasks
open UnityEngine
open GameNetcodeStuff

module MimicPlayer =
    type MimicPlayer() =
        inherit MonoBehaviour()
        member val MimickingPlayer : PlayerControllerB = null with get, set

module AudioStream =
    type AudioStream() =
        inherit MonoBehaviour()
        member val AllowedSenderId : uint64 option = None with get, set
        /// Every file streamed, in order.
        member val Streamed = ResizeArray<string>()

        member this.StreamOpusFromFile(filePath: string) : ValueTask =
            let bytes = File.ReadAllBytes filePath
            this.Streamed.Add filePath
            let sender = match this.AllowedSenderId with Some id -> string id | None -> "nadie"
            Engine.Show(sprintf "[mirage] %s transmite %s (%d bytes), emisor %s" this.gameObject.name (Path.GetFileName filePath) bytes.Length sender)
            ValueTask()
