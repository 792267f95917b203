#!/usr/bin/env python3
"""Stand-in for the public operator lookup page that Form1.PobierzInfoONumerze asks
(http://is.eranet.pl/updir/era.cgi?msisdn=...), which can't be had here.

Serves on 127.0.0.1 at the port given on the command line, also as an HTTP proxy (the full
address in the request line), so the program reaches it through http_proxy with no change to
its code. The operator is the longest matching prefix in prefiksy.txt beside this file
("prefix;network code;operator name"); a number that matches none gets "--- Brak danych ---".
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

TABELA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "prefiksy.txt")


def wczytaj_tabele():
    tabela = []
    with open(TABELA, encoding="utf-8") as plik:
        for linia in plik:
            pola = linia.strip().split(";")
            if len(pola) == 3:
                tabela.append(pola)
    return tabela


def operator(numer, tabela):
    """The (network code, operator name) of the longest prefix of numer, or None."""
    pasujace = [p for p in tabela if numer.startswith(p[0])]
    if not pasujace:
        return None
    _, kod, nazwa = max(pasujace, key=lambda p: len(p[0]))
    return kod, nazwa


def strona(numer, tabela):
    wynik = operator(numer, tabela)
    if wynik is None:
        tresc = "<p>--- Brak danych ---</p>"
    else:
        tresc = ("<table><tr><td><b>Numer:</b></td><td>%s"
                 "</td><tr><td><b>Kod sieci:</b></td><td>%s"
                 "</td><tr><td><b>Operator:</b></td><td>%s</td></tr></table>" % (numer, wynik[0], wynik[1]))
    return "<html><body>%s</body></html>" % tresc


class Obsluga(BaseHTTPRequestHandler):
    def do_GET(self):
        numer = parse_qs(urlsplit(self.path).query).get("msisdn", [""])[0]
        tresc = strona(numer, self.server.tabela).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(tresc)))
        self.end_headers()
        self.wfile.write(tresc)


def main():
    serwer = HTTPServer(("127.0.0.1", int(sys.argv[1])), Obsluga)
    serwer.tabela = wczytaj_tabele()
    serwer.serve_forever()


if __name__ == "__main__":
    main()
