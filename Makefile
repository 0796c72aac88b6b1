# make test: builds the stand-ins and QuickCast, then runs every test under Xvfb.
# make run:  starts QuickCast with the stand-ins, and repeaters served by dnsmasq on DNS_PORT.
APP = src/bin/Debug/net48
DNS_PORT = 53535
STUBS = stubs/winvnc.exe stubs/libdnsapi.so

# Mono loads stubs/libdnsapi.so for QuickCast's [DllImport("dnsapi.dll")].
export LD_LIBRARY_PATH := $(CURDIR)/stubs

.PHONY: test run

# -noreset keeps Xvfb from resetting when a client disconnects; without it about one run in
# fifteen found no display here.
test: $(STUBS)
	xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test tests

run: $(STUBS)
	dotnet build src
	mkdir -p $(APP)/ultravnc && cp stubs/winvnc.exe $(APP)/ultravnc/
	dnsmasq --conf-file=stubs/repeaters.conf --port=$(DNS_PORT) --listen-address=127.0.0.1 \
		--bind-interfaces --no-resolv --no-hosts --pid-file=$(CURDIR)/stubs/dnsmasq.pid
	DNSAPI_SERVER=127.0.0.1:$(DNS_PORT) mono $(APP)/QuickCast.exe; \
		status=$$?; kill $$(cat stubs/dnsmasq.pid); exit $$status

stubs/winvnc.exe: stubs/winvnc.c
	gcc -O2 -o $@ $<

stubs/libdnsapi.so: stubs/dnsapi.c
	gcc -O2 -shared -fPIC -o $@ $< -lresolv
