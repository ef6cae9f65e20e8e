#!/usr/bin/env python3
# STAND-IN: HttpCompactPrinter'ın JSON ile konuştuğu ödeme terminalinin basit bir taklidi (HTTPS).
# Gerçek cihaz burada yok. ApiEndpoints'in POST uçlarını cevaplar; her cevabı gönderilenden
# hesaplar: seri numarası kontrolü, her initDocument için yeni saleID, bilinen saleID'nin belgesini
# saklayıp konsola basar ve e-belge numarası verir. Çıplak adrese POST boş 200 döner.
# Kullanım: python3 terminal.py [port=8443] [seri no=TRM12345678]
import json, ssl, sys, os, uuid
from http.server import HTTPServer, BaseHTTPRequestHandler

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
SERIAL = sys.argv[2] if len(sys.argv) > 2 else "TRM12345678"
HERE = os.path.dirname(os.path.abspath(__file__))
sales = {}  # saleID -> gelen belge (None: açıldı, belge bekleniyor)


class Terminal(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        path = self.path.strip("/")
        if path == "":
            return self.answer(200, "")
        if path not in ("getTerminalInfo", "initDocument", "sendDocument"):
            return self.answer(404, json.dumps({"responseCode": "404", "responseDescription": "Bilinmeyen uç: " + path}))
        request = json.loads(body or "{}")
        if request.get("serverSerial") != SERIAL:
            return self.reply("1", "Terminal seri numarası eşleşmedi: " + str(request.get("serverSerial")))
        if path == "getTerminalInfo":
            return self.reply("0", "OK", support507=1, merchantInfo={"lines": ["ORNEK ISYERI", "MERKEZ SUBE"]},
                              applicationInfos=[{"id": "1", "name": "SATIS"}, {"id": "2", "name": "E-BELGE"}])
        if path == "initDocument":
            sale_id = str(uuid.uuid4())
            sales[sale_id] = None
            return self.reply("0", "OK", saleID=sale_id)
        document = request.get("salesDocument") or {}
        sale_id = document.get("salesID")
        if sale_id not in sales or sales[sale_id] is not None:
            return self.reply("2", "Bilinmeyen satış: " + str(sale_id))
        sales[sale_id] = document
        print_document(document)
        return self.reply("0", "OK", EDocumentNumber="EB%09d" % sum(d is not None for d in sales.values()), SaleID=sale_id)

    def reply(self, code, description, **fields):
        self.answer(200, json.dumps(dict(responseCode=code, responseDescription=description, **fields), ensure_ascii=False))

    def answer(self, status, text):
        data = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def print_document(document):
    total = 0
    print("================ BELGE %s ================" % document.get("salesID"))
    for item in document.get("shoppingCart") or []:
        quantity = item["quantity"]["value"] / 1000
        amount = item["afterAdjAmount"]["value"] / 1000 * quantity
        total += amount
        print("%-24s %8.3f x %10.2f %10.2f%s" % (item["description"], quantity, item["unitPrice"]["value"], amount,
                                                 "  IPTAL" if item["cancelled"] else ""))
        for adj in item.get("adjustments") or []:
            print("    %-40s %10.2f" % ("INDIRIM/ARTIRIM", adj["amount"]["value"]))
    adjustment = document.get("adjustments") or {}
    if adjustment.get("amount", {}).get("value"):
        print("%-45s %10.2f" % ("BELGE INDIRIMI", adjustment["amount"]["value"]))
    print("%-45s %10.2f" % ("TOPLAM", total), flush=True)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", PORT), Terminal)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(HERE, "terminal.crt"), os.path.join(HERE, "terminal.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Ödeme terminali stand-in dinliyor: https://127.0.0.1:%d seri %s" % (PORT, SERIAL), flush=True)
    server.serve_forever()
