#!/usr/bin/env python3
"""Stand-in for Mirage Voces' live server (mirage_vivo.py, with Whisper kept loaded), which can't be had here.

Instead of transcribing the players' speech it reads each new line "clave: texto" of <vivoDir>/dictado.txt
(clave "yo" or a steam id) and appends it to <vivoDir>/resultados.jsonl as one JSON line, as the real server
does with what it hears. It ends when <vivoDir>/latido.txt is missing or older than 30 s.

    python3 mirage_vivo.py <vivoDir>
"""
import json
import os
import sys
import time


def name_of(vivo, clave):
    try:
        with open(os.path.join(vivo, "..", "jugadores.json"), encoding="utf-8") as f:
            return json.load(f).get(clave, clave)
    except (OSError, ValueError):
        return clave


def main():
    vivo = sys.argv[1]
    dictado = os.path.join(vivo, "dictado.txt")
    latido = os.path.join(vivo, "latido.txt")
    print("mirage_vivo (sustituto): leo " + dictado, flush=True)
    offset = 0
    while os.path.exists(latido) and time.time() - os.path.getmtime(latido) <= 30:
        if os.path.exists(dictado):
            with open(dictado, "rb") as f:
                f.seek(offset)
                data = f.read()
            data = data[: data.rfind(b"\n") + 1]  # whole lines only
            offset += len(data)
            for line in data.decode("utf-8").splitlines():
                clave, sep, texto = line.partition(":")
                if not sep or not texto.strip():
                    continue
                row = {"clave": clave.strip(), "jugador": name_of(vivo, clave.strip()), "texto": texto.strip(),
                       "categorias": [], "guardada": False, "t": time.time()}
                with open(os.path.join(vivo, "resultados.jsonl"), "a", encoding="utf-8") as out:
                    out.write(json.dumps(row, ensure_ascii=False) + "\n")
                print(row["jugador"] + ": " + row["texto"], flush=True)
        time.sleep(0.2)
    print("mirage_vivo (sustituto): sin latido, me cierro", flush=True)


if __name__ == "__main__":
    main()
