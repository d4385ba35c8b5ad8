#!/usr/bin/env bash
# Tests of Print2PDF's jobs (../shared/JOBS.md): builds and starts the program with start.sh,
# drives it with curl as a browser or a SOAP client would, then stops what it started.
cd "$(dirname "$0")/.." || exit 1
URL=http://localhost
tmp=$(mktemp -d)
passed=0 failed=0

setsid bash start.sh > "$tmp/start.log" 2>&1 &
host=$!
trap 'kill -- -$host; pkill -f Print2PDF_Worker.exe; rm -rf "$tmp"' EXIT
for i in $(seq 120); do
	[ "$(curl -s -o /dev/null -w '%{http_code}' $URL/ConvertingFile.aspx)" = 200 ] && break
	sleep 1
done

ok() {
	if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
has() { grep -qaF -- "$2" "$1"; }
hasnt() { ! grep -qaF -- "$2" "$1"; }

# Restarts the worker stand-in with the profiles file $1, or leaves it stopped without $1.
worker() {
	pkill -f Print2PDF_Worker.exe
	rm -f /tmp/Print2PDF_pipe
	[ -z "$1" ] && return
	mono stubs/bin/Print2PDF_Worker.exe "$1" > /dev/null 2>&1 &
	while [ ! -S /tmp/Print2PDF_pipe ]; do sleep 0.2; done
}

page() { curl -s -o "$tmp/page" "$@" $URL/ConvertingFile.aspx; }

# Posts the form back with Convert pressed; headers in $tmp/headers, body in $tmp/body.
convert() {
	page
	local field=(__VIEWSTATE __EVENTVALIDATION) args=() f
	for f in "${field[@]}"; do
		args+=(-F "$f=$(grep -o "id=\"$f\" value=\"[^\"]*\"" "$tmp/page" | sed 's/.*value="//; s/"$//')")
	done
	curl -s -D "$tmp/headers" -o "$tmp/body" "${args[@]}" -F Button1=Convert "$@" $URL/ConvertingFile.aspx
}

soap() {
	curl -s -o "$tmp/soap" -H 'Content-Type: text/xml; charset=utf-8' -H "SOAPAction: \"http://dalvavia.com/print2pdf/$1\"" \
		--data-binary "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><$1 xmlns=\"http://dalvavia.com/print2pdf/\">$2</$1></soap:Body></soap:Envelope>" \
		$URL/print2pdf_service/Default.asmx
}

soap_convert() {
	soap ConvertFile "<Input>$(base64 -w0 "$tmp/hello.txt")</Input><FileName>$1</FileName><Profile>$2</Profile>"
}

test_profile_list() {
	page
	ok "profile list: value and text" has "$tmp/page" '<option value="pdf">Standard PDF</option>'
	printf 'a\nFirst\nb\n' > "$tmp/profiles"
	worker "$tmp/profiles"
	page
	ok "profile list: a last value line without text is dropped" test "$(grep -c '<option' "$tmp/page")" = 1 -a -n "$(grep -F '<option value="a">First</option>' "$tmp/page")"
	worker
	page
	ok "profile list: without a worker the error is the only entry" test "$(grep -c '<option' "$tmp/page")" = 1 -a -n "$(grep -F '>Could not connect Print2PDF worker process, error 0x2</option>' "$tmp/page")"
	worker stubs/profiles.txt
}

test_convert_upload() {
	convert -F "file1=@$tmp/hello.txt" -F Profiles=pdf
	ok "convert: attachment" has "$tmp/headers" "Content-Disposition: Attachment; filename*=utf-8''hello.pdf"
	ok "convert: content type" has "$tmp/headers" "Content-Type: application/octet-stream"
	ok "convert: PDF body" test "$(head -c 5 "$tmp/body")" = "%PDF-"
	ok "convert: temporary files removed" test -z "$(ls /tmp/Print2PDF)"
	local pdfa
	pdfa=$(grep -o 'option value="pdf:[^"]*"' "$tmp/page" | sed 's/option value="//; s/"$//; s/&quot;/"/g')
	convert -F "file1=@$tmp/hello.txt" --form-string "Profiles=$pdfa" -A "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)"
	ok "convert: IE gets a plain file name" has "$tmp/headers" "Content-Disposition: Attachment; filename=hello.pdf"
	ok "convert: the chosen profile is used" has "$tmp/body" "pdfaid:part"
	convert -F "file1=@/dev/null;filename=" -F Profiles=pdf
	ok "convert: no file chosen" has "$tmp/body" "Conversion error: FileName parameter not specified<br>Error code: 1"
}

test_rebranded_links() {
	local key=/etc/mono/registry/LocalMachine/software/dalvavia
	page
	ok "links: dalvavia.com without the registry value" has "$tmp/page" "dalvavia.com"
	mkdir -p $key/print2pdf
	printf '<values>\n<value name="PP_CustomID" type="string">BN</value>\n</values>\n' > $key/print2pdf/values.xml
	page
	ok "links: welbetix.com for BN" has "$tmp/page" "welbetix.com"
	ok "links: no dalvavia.com for BN" hasnt "$tmp/page" "dalvavia.com"
	rm -rf $key
}

test_debug_log() {
	touch 'C:\Print602.log'
	page
	ok "log: page load START and END" test -n "$(grep 'Page_Load - START' 'C:\Print602.log')" -a -n "$(grep 'Page_Load - END' 'C:\Print602.log')"
	rm 'C:\Print602.log'
	page
	ok "log: never created" test ! -e 'C:\Print602.log'
}

test_soap_convert() {
	soap_convert hello.txt pdf
	ok "ConvertFile: 0 and the PDF" has "$tmp/soap" "<ConvertFileResult>0</ConvertFileResult><Output>JVBERi0"
	touch /tmp/Print2PDF/hello.txt
	soap_convert hello.txt pdf
	rm /tmp/Print2PDF/hello.txt
	ok "ConvertFile: an input file of the same name left behind" has "$tmp/soap" "<ConvertFileResult>0</ConvertFileResult>"
	soap_convert "" pdf
	ok "ConvertFile: no file name" has "$tmp/soap" "<ConvertFileResult>1</ConvertFileResult><Report>FileName parameter not specified</Report>"
	soap_convert hello.txt nosuchformat
	ok "ConvertFile: the worker's error" has "$tmp/soap" "<ConvertFileResult>1</ConvertFileResult><Report>"
	ok "ConvertFile: the worker's text" has "$tmp/soap" "no export filter"
	worker
	soap_convert hello.txt pdf
	ok "ConvertFile: no worker" has "$tmp/soap" "<ConvertFileResult>100</ConvertFileResult><Report>Could not connect Print2PDF worker process, error 0x2</Report>"
	# replies nothing, then tells whether the service closed the pipe
	timeout 20 python3 -c 'import socket; s = socket.socket(socket.AF_UNIX); s.bind("/tmp/Print2PDF_pipe"); s.listen(1); c = s.accept()[0]; c.recv(65536); c.shutdown(socket.SHUT_WR); c.settimeout(5); print(c.recv(1) == b"")' > "$tmp/closed" 2> /dev/null &
	while [ ! -S /tmp/Print2PDF_pipe ]; do sleep 0.2; done
	soap_convert hello.txt pdf
	wait $!
	ok "ConvertFile: empty worker reply" has "$tmp/soap" "<ConvertFileResult>104</ConvertFileResult>"
	ok "ConvertFile: the pipe is closed" has "$tmp/closed" True
	worker stubs/profiles.txt
}

test_soap_profile_list() {
	soap GetProfileList
	ok "GetProfileList: 0 and the list" has "$tmp/soap" "<GetProfileListResult>0</GetProfileListResult><Profiles>$(head -n 2 stubs/profiles.txt)"
}

echo "hello world" > "$tmp/hello.txt"
test_profile_list
test_convert_upload
test_rebranded_links
test_debug_log
test_soap_convert
test_soap_profile_list
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
